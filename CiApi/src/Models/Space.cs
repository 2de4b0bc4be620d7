using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Represents a workspace in the CI API.
/// </summary>
public class Space
{
    /// <summary>
    /// The ID of the workspace.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// The name of the workspace.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// The type of the space (e.g., "workspace", "catalog").
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>
    /// The root folder ID of the workspace.
    /// </summary>
    [JsonPropertyName("rootFolderId")]
    public string? RootFolderId { get; set; }

    /// <summary>
    /// Indicates whether the space is a workspace type.
    /// </summary>
    [JsonIgnore]
    public bool IsWorkspace => this.Type?.ToLowerInvariant() == "workspace";

    /// <summary>
    /// Indicates whether the space is a catalog type.
    /// </summary>
    [JsonIgnore]
    public bool IsCatalog => this.Type?.ToLowerInvariant() == "catalog";

    /// <summary>
    /// The workspace's storage details.
    /// </summary>
    [JsonPropertyName("storage")]
    public SpaceStorage? Storage { get; set; }

    /// <summary>
    /// The workspace's flags.
    /// </summary>
    [JsonPropertyName("flags")]
    public SpaceFlags? SpaceFlags { get; set; }
}
