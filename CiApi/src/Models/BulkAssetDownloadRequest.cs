namespace CiApi.Models;

/// <summary>
/// Request for bulk asset download operations.
/// </summary>
public class BulkAssetDownloadRequest
{
    /// <summary>
    /// The list of asset IDs to retrieve download details for.
    /// </summary>
    public List<string> AssetIds { get; set; } = [];
}
