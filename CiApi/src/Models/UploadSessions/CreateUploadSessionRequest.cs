using System.Text.Json.Serialization;
using CiApi.Models.UploadSessions;

namespace CiApi.Models.UploadSessions;

/// <summary>
/// Represents the request for creating upload sessions.
/// </summary>
public class CreateUploadSessionRequest
{
    /// <summary>
    /// The workspace (or catalogId) ID where files will be uploaded.
    /// </summary>
    [JsonPropertyName("spaceId")]
    public required string SpaceId { get; set; }

    /// <summary>
    /// The root folder ID where files will be uploaded. This is a required parameter and all assets in the upload session must be uploadable to same root folder. Create a new upload session for uploading assets to the different root folders.
    /// </summary>
    [JsonPropertyName("rootFolderId")]
    public string? RootFolderId { get; set; }

    /// <summary>
    /// Represents the files to be uploaded.
    /// </summary>
    [JsonPropertyName("assets")]
    public required List<UploadSessionAssetItem> Assets { get; set; }
}
