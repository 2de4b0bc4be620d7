using System.Text.Json.Serialization;

namespace CiApi;

/// <summary>
/// Request to get details of multiple folders in bulk.
/// </summary>
public class BulkGetFolderDetailsRequest
{
    /// <summary>
    /// The list of folder IDs to retrieve details for.
    /// </summary>
    [JsonPropertyName("folderIds")]
    public required List<string> FolderIds { get; set; }

    /// <summary>
    /// The fields to include in the response.
    /// </summary>
    [JsonPropertyName("fields")]
    public List<string>? Fields { get; set; }
}
