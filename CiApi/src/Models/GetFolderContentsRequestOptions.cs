using System.Text;
using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Represents the input options for get-folder-contents request.
/// </summary>
public class GetFolderContentsRequestOptions
{
    /// <summary>
    /// The maximum number of items to return (1-100).
    /// </summary>
    [JsonPropertyName("limit")]
    public required int Limit { get; set; }

    /// <summary>
    /// The kind of content to return (defaults to "all").
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "all";

    /// <summary>
    /// The starting point in the list to return.
    /// </summary>
    [JsonPropertyName("offset")]
    public required int Offset { get; set; }

    /// <summary>
    /// The field to order the results by (defaults to "CreatedOn").
    /// </summary>
    [JsonPropertyName("orderBy")]
    public string OrderBy { get; set; } = "CreatedOn";

    /// <summary>
    /// The order direction: "asc" or "desc" (defaults to "asc").
    /// </summary>
    [JsonPropertyName("orderDirection")]
    public string OrderDirection { get; set; } = "asc";

    /// <summary>
    /// The list of fields to include in the response.
    /// </summary>
    [JsonPropertyName("fields")]
    public required List<string> Fields { get; set; }

    /// <summary>
    /// Converts the request options to a URL query string.
    /// </summary>
    public string ToQueryString()
    {
        var queryString = new StringBuilder();

        // Fields are joined with commas and not escaped; an empty list gives "fields=" and a null
        // list throws.
        var fieldsString = string.Join(",", this.Fields);
        // Kind, OrderBy and OrderDirection go into the URL unescaped, so they must be URL-safe.
        // With the defaults, limit 50, offset 0 and fields id,name, this gives
        // "limit=50&offset=0&kind=all&orderBy=CreatedOn&orderDirection=asc&fields=id,name".
        _ = queryString.Append($"limit={this.Limit}&offset={this.Offset}&kind={this.Kind}&orderBy={this.OrderBy}&orderDirection={this.OrderDirection}&fields={fieldsString}");

        return queryString.ToString();
    }
}
