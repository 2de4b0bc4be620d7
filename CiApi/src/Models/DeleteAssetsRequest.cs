using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to delete assets in bulk.
/// </summary>
public class DeleteAssetsRequest
{
    /// <summary>
    /// The list of CI asset IDs to delete.
    /// </summary>
    [JsonPropertyName("assetIds")]
    public required List<string> AssetIds { get; set; }
}
