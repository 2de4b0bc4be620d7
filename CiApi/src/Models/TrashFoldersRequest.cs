using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to trash folders in bulk.
/// </summary>
public class TrashFoldersRequest
{
    /// <summary>
    /// The list of CI folder IDs to move to trash.
    /// </summary>
    [JsonPropertyName("folderIds")]
    public required List<string> FolderIds { get; set; }
}
