namespace CiApi.Models;

/// <summary>
/// Response for bulk asset download operations.
/// </summary>
public class BulkAssetDownloadResponse
{
    /// <summary>
    /// Gets or sets the list of successfully processed assets.
    /// </summary>
    public List<BulkAssetDownloadItem> Items { get; set; } = [];

    /// <summary>
    /// Gets or sets the list of errors that occurred during processing.
    /// </summary>
    public List<BulkItemInfo> Errors { get; set; } = [];
}
