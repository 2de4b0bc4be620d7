using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to move folders in bulk.
/// </summary>
public class MoveFoldersRequest
{
    /// <summary>
    /// The list of CI folder IDs to move.
    /// </summary>
    [JsonPropertyName("folderIds")]
    public required List<string> FolderIds { get; set; }

    /// <summary>
    /// The CI folder ID to move the folders to.
    /// </summary>
    [JsonPropertyName("targetFolderId")]
    public required string TargetFolderId { get; set; }
}
