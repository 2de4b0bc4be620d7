using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Represents the workspace flags.
/// </summary>
public class SpaceFlags
{
    /// <summary>
    /// Whether upload sessions are enabled for the workspace.
    /// </summary>
    [JsonPropertyName("isUploadSessionEnabled")]
    public bool IsUploadSessionEnabled { get; set; }
}
