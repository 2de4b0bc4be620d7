using System.Text.Json.Serialization;

namespace CiApi;

/// <summary>
/// Request to get the parent hierarchy of a folder.
/// </summary>
public class GetFolderParentsRequest
{
    /// <summary>
    /// The ID of the folder to get parents for.
    /// </summary>
    [JsonPropertyName("folderId")]
    public required string FolderId { get; set; }
}
