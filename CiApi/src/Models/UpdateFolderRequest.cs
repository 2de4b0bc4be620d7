using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to update a folder's name.
/// </summary>
public class UpdateFolderRequest
{
    /// <summary>
    /// The new name for the folder.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }
}
