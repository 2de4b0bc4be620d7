using System.Text.Json.Serialization;

namespace CiApi;

/// <summary>
/// Request to create a single asset.
/// </summary>
public class CreateAssetItem
{
    /// <summary>
    /// The name of the asset to create.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>
    /// The size of the asset in bytes.
    /// </summary>
    [JsonPropertyName("size")]
    public required long Size { get; set; }

    /// <summary>
    /// The CI workspace ID or Catalog ID where the asset should be created.
    /// </summary>
    [JsonPropertyName("workspaceId")]
    public required string WorkspaceId { get; set; }

    /// <summary>
    /// The CI catalog ID where the asset should be created.
    /// </summary>
    [JsonPropertyName("catalogId")]
    public required string CatalogId { get; set; }

    /// <summary>
    /// The CI folder ID where the asset should be created.
    /// </summary>
    [JsonPropertyName("folderId")]
    public required string FolderId { get; set; }
}
