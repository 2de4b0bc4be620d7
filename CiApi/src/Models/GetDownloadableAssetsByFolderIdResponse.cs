using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Represents the result of getting downloadable assets.
/// </summary>
public class GetDownloadableAssetsByFolderIdResponse
{
    /// <summary>
    /// The number of downloadable assets returned.
    /// </summary>
    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    /// <summary>
    /// The number of items skipped.
    /// </summary>
    [JsonPropertyName("offset")]
    public int Offset { get; set; }

    /// <summary>
    /// The total number of items in the folder.
    /// </summary>
    [JsonPropertyName("count")]
    public long Count { get; set; }

    /// <summary>
    /// The downloadable assets in this folder.
    /// </summary>
    [JsonPropertyName("items")]
    public List<BulkAssetDownloadItem> Items { get; set; } = [];

    /// <summary>
    /// Indicates whether the response is paginated.
    /// </summary>
    [JsonIgnore]
    public bool HasNextPage => this.Offset + this.Limit < this.Count;
}
