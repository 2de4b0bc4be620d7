using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to trash assets in bulk.
/// </summary>
public class TrashAssetsRequest
{
    /// <summary>
    /// The list of CI asset IDs to move to trash.
    /// </summary>
    [JsonPropertyName("assetIds")]
    public required List<string> AssetIds { get; set; }
}
