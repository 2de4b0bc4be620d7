using System.Text.Json.Serialization;
using CiApi.Models.Common;

namespace CiApi.Models;

/// <summary>
/// Represents a single event item from the API.
/// </summary>
public class CiApiEvent
{
    /// <summary>
    /// The ID of the event.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; set; }

    /// <summary>
    /// The type of the event.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; set; }

    /// <summary>
    /// The timestamp when the event was created.
    /// </summary>
    [JsonPropertyName("createdOn")]
    public required DateTime CreatedOn { get; set; }

    /// <summary>
    /// The user who created the event.
    /// </summary>
    [JsonPropertyName("createdBy")]
    public MiniUser? CreatedBy { get; set; }

    /// <summary>
    /// The assets associated with the event.
    /// </summary>
    [JsonPropertyName("assets")]
    public List<MiniAsset> Assets { get; set; } = [];

    /// <summary>
    /// The folders associated with the event.
    /// </summary>
    [JsonPropertyName("folders")]
    public List<MiniFolder> Folders { get; set; } = [];

    /// <summary>
    /// The workspaces associated with the event.
    /// </summary>
    [JsonPropertyName("spaces")]
    public List<MiniWorkspace> Spaces { get; set; } = [];
}
