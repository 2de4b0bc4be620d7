using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to move assets in bulk.
/// </summary>
public class MoveAssetsRequest
{
    /// <summary>
    /// The list of CI asset IDs to move.
    /// </summary>
    [JsonPropertyName("assetIds")]
    public required List<string> AssetIds { get; set; }

    /// <summary>
    /// The CI folder ID to move the assets to.
    /// </summary>
    [JsonPropertyName("folderId")]
    public required string FolderId { get; set; }
}
