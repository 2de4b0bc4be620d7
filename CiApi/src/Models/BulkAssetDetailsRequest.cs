using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to get details of multiple assets in bulk.
/// </summary>
public class BulkAssetDetailsRequest
{
    /// <summary>
    /// The list of asset IDs to retrieve details for.
    /// </summary>
    [JsonPropertyName("assetIds")]
    public required List<string> AssetIds { get; set; }

    /// <summary>
    /// The fields to include in the response.
    /// </summary>
    [JsonPropertyName("fields")]
    public required List<string> Fields { get; set; }
}
