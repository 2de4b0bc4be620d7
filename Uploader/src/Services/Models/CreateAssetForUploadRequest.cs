namespace Uploader.Services.Models;

/// <summary>
/// Body for creating an asset before its parts are uploaded.
/// </summary>
internal class CreateAssetForUploadRequest
{
    public string Name { get; set; } = default!;

    public long Size { get; set; }

    /// <summary>
    /// The per-part byte count requested for the upload.
    /// </summary>
    public long PartSize { get; set; }

    public bool CreateManifest { get; set; }

    /// <summary>
    /// Workspace id (GUID) of the workspace.
    /// </summary>
    public string WorkspaceId { get; set; } = default!;

    /// <summary>
    /// Catalog uuid the asset will be placed inside.
    /// </summary>
    public string CatalogId { get; set; } = default!;

    /// <summary>
    /// Folder that receives the asset, alongside the catalog and workspace ids.
    /// </summary>
    public string FolderId { get; set; } = default!;
}
