using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Represents the storage information of a workspace.
/// </summary>
public class SpaceStorage
{
    /// <summary>
    /// The total allocated storage in bytes.
    /// </summary>
    [JsonPropertyName("allotted")]
    public long Allotted { get; set; }

    /// <summary>
    /// The used storage in bytes.
    /// </summary>
    [JsonPropertyName("used")]
    public long Used { get; set; }

    /// <summary>
    /// The available space in the workspace.
    /// </summary>
    [JsonIgnore]
    public long Free => this.Allotted - this.Used;
}
