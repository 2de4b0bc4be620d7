using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to update an asset's name.
/// </summary>
public class UpdateAssetRequest
{
    /// <summary>
    /// The new name for the asset.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }
}
