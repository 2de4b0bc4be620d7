using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Represents the response for getting folder contents.
/// </summary>
public class GetFolderContentsResponse
{
    /// <summary>
    /// The total number of items in the folder.
    /// </summary>
    [JsonPropertyName("count")]
    public long Count { get; set; }

    /// <summary>
    /// The limit applied to the response.
    /// </summary>
    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    /// <summary>
    /// The offset applied to the response.
    /// </summary>
    [JsonPropertyName("offset")]
    public int Offset { get; set; }

    /// <summary>
    /// The list of folder contents.
    /// </summary>
    [JsonPropertyName("items")]
    public List<FolderContentItem> Items { get; set; } = [];
}
