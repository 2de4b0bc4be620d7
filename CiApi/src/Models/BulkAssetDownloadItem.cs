namespace CiApi.Models;

/// <summary>
/// Complete asset item for bulk download operations.
/// </summary>
public class BulkAssetDownloadItem
{
    /// <summary>
    /// The unique identifier of the asset (required).
    /// </summary>
    public required string Id { get; set; }

    /// <summary>
    /// The display name of the asset.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// The asset kind (File, Version etc.).
    /// </summary>
    public string? Kind { get; set; }

    /// <summary>
    /// The current status of the asset.
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// The archive status of the asset.
    /// </summary>
    public string? ArchiveStatus { get; set; }

    /// <summary>
    /// The restore status of the asset.
    /// </summary>
    public string? RestoreStatus { get; set; }

    /// <summary>
    /// The file size in bytes.
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// The location/path of the asset.
    /// </summary>
    public string? Location { get; set; }

    /// <summary>
    /// Whether the asset is currently being archived.
    /// </summary>
    public bool IsArchiving { get; set; }

    /// <summary>
    /// Whether the asset has been archived.
    /// </summary>
    public bool IsArchived { get; set; }

    /// <summary>
    /// Whether the asset is currently being restored.
    /// </summary>
    public bool IsRestoring { get; set; }

    /// <summary>
    /// Whether the asset is incomplete/partial.
    /// </summary>
    public bool IsIncomplete { get; set; }

    /// <summary>
    /// Whether the asset is an executable file.
    /// </summary>
    public bool IsExecutableFile { get; set; }

    /// <summary>
    /// Whether a virus was detected in the asset.
    /// </summary>
    public bool IsVirusDetected { get; set; }

    /// <summary>
    /// Whether the asset is currently uploading.
    /// </summary>
    public bool IsUploading { get; set; }

    /// <summary>
    /// Whether the user lacks sufficient rights to download the asset.
    /// </summary>
    public bool HasInsufficientDownloadRights { get; set; }

    /// <summary>
    /// Whether the asset is downloadable.
    /// </summary>
    public bool IsDownloadable { get; set; }

    /// <summary>
    /// The MD5 checksum of the asset.
    /// </summary>
    public string? Md5Checksum { get; set; }
}
