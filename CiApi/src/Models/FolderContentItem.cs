using System.Text.Json.Serialization;
using CiApi.Models.Common;

namespace CiApi.Models;

/// <summary>
/// Represents a folder content item (can be either an asset or a folder).
/// </summary>
public class FolderContentItem
{
    /// <summary>
    /// The ID of the item.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// The name of the item.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// The size of the item in bytes.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// The timestamp when the item was created.
    /// </summary>
    [JsonPropertyName("createdOn")]
    public DateTime? CreatedOn { get; set; }

    /// <summary>
    /// The kind of the item (defined in subclasses).
    /// </summary>
    [JsonPropertyName("kind")]
    public virtual string? Kind { get; set; }

    /// <summary>
    /// The ID of the workspace this item belongs to.
    /// </summary>
    [JsonPropertyName("workspaceId")]
    public string? WorkspaceId { get; set; }

    /// <summary>
    /// The workspace information.
    /// </summary>
    [JsonPropertyName("workspace")]
    public MiniWorkspace? Workspace { get; set; }

    /// <summary>
    /// The catalog information.
    /// </summary>
    [JsonPropertyName("catalog")]
    public MiniWorkspace? Catalog { get; set; }

    /// <summary>
    /// The MD5 checksum of the item.
    /// </summary>
    [JsonPropertyName("md5Checksum")]
    public string? Md5Checksum { get; set; }

    /// <summary>
    /// The ID of the parent folder.
    /// </summary>
    [JsonPropertyName("parentId")]
    public string? ParentId { get; set; }

    /// <summary>
    /// The parent folder information.
    /// </summary>
    [JsonPropertyName("parentFolder")]
    public MiniFolder? ParentFolder { get; set; }

    /// <summary>
    /// Gets whether this content item is an asset.
    /// </summary>
    public bool IsAsset() => this.Kind == "Asset";

    /// <summary>
    /// Gets whether this content item is a folder.
    /// </summary>
    public bool IsFolder() => this.Kind == "Folder";

    /// <summary>
    /// Gets the workspace ID from either workspaceId or workspace.id.
    /// </summary>
    public string? GetWorkspaceId()
    {
        // Prefers the flat workspaceId field and falls back to the nested workspace object, since
        // a response may fill either one.
        return this.WorkspaceId ?? this.Workspace?.Id;
    }

    /// <summary>
    /// Gets the catalog ID from catalog.id.
    /// </summary>
    public string? GetCatalogId()
    {
        return this.Catalog?.Id;
    }

    /// <summary>
    /// Gets the parent ID from either parentId or parentFolder.id.
    /// </summary>
    public string? GetParentId()
    {
        // Resolution order: parentId, then parentFolder.id, then the workspace ID, then the
        // catalog ID. Items with no parent folder therefore report their space as the parent, and
        // null is returned only when all four are missing.
        return this.ParentId ?? this.ParentFolder?.Id ?? this.GetWorkspaceId() ?? this.GetCatalogId();
    }
}
