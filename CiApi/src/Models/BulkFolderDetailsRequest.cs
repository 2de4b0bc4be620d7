using System.Text.Json.Serialization;

namespace CiApi.Models;

/// <summary>
/// Request to get details of multiple folders in bulk.
/// </summary>
public class BulkFolderDetailsRequest
{
    /// <summary>
    /// The list of CI Folder IDs to retrieve details for.
    /// </summary>
    [JsonPropertyName("folderIds")]
    public required List<string> FolderIds { get; set; } = [];

    /// <summary>
    /// The fields to include in the response.
    /// </summary>
    [JsonPropertyName("fields")]
    public required List<string> Fields { get; set; } = [];
}
