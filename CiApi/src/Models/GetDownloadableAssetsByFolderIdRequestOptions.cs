using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Represents the input options for get-folder-downloadable_assets request.
/// </summary>
public class GetDownloadableAssetsByFolderIdRequestOptions
{
    /// <summary>
    /// The maximum number of assets to return (1-100).
    /// </summary>
    [JsonPropertyName("limit")]
    public required int Limit { get; set; }

    /// <summary>
    /// The starting point in the list to return.
    /// </summary>
    [JsonPropertyName("offset")]
    public required int Offset { get; set; }

    /// <summary>
    /// Converts the request options to a URL query string.
    /// </summary>
    public string ToQueryString()
    {
        // Both values are passed as is; the 1-100 range on Limit is not enforced here.
        return $"limit={this.Limit}&offset={this.Offset}";
    }
}
