using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request model for the CI API Get events operation.
/// </summary>
public class SearchEventsRequest
{
    /// <summary>
    /// The ID of the workspace to search for events.
    /// </summary>
    [JsonPropertyName("workspaceId")]
    public required string WorkspaceId { get; set; }

    /// <summary>
    /// The maximum number of events to return.
    /// </summary>
    [JsonPropertyName("limit")]
    public required int Limit { get; set; }

    /// <summary>
    /// The starting offset for the events list.
    /// </summary>
    [JsonPropertyName("offset")]
    public required int Offset { get; set; }

    /// <summary>
    /// The order direction for the events.
    /// </summary>
    [JsonPropertyName("orderDirection")]
    public required string OrderDirection { get; set; }

    /// <summary>
    /// The types of events to return.
    /// </summary>
    [JsonPropertyName("type")]
    public required List<string> Type { get; set; }

    /// <summary>
    /// The ID of the asset to filter events by.
    /// </summary>
    [JsonPropertyName("assetId")]
    public string? AssetId { get; set; }

    /// <summary>
    /// The ID of the catalog to filter events by.
    /// </summary>
    [JsonPropertyName("catalogId")]
    public string? CatalogId { get; set; }

    /// <summary>
    /// To filter events by a specific date.
    /// </summary>
    [JsonPropertyName("since")]
    public DateTime? Since { get; set; }
}
