using System.Text.Json.Serialization;
using CiApi.Models.Common;

namespace CiApi.Models;

/// <summary>
/// Represents a folder tree node for view folder request.
/// </summary>
public class FolderTreeNodeInfo
{
    /// <summary>
    /// The ID of the folder.
    /// </summary>
    [JsonPropertyName("folderId")]
    public required string Id { get; set; }

    /// <summary>
    /// The name of the folder.
    /// </summary>
    [JsonPropertyName("folderName")]
    public required string Name { get; set; }

    /// <summary>
    /// The ID of the parent folder.
    /// </summary>
    [JsonPropertyName("parentFolderId")]
    public required string ParentId { get; set; }
}

/// <summary>
/// Tree root folder information.
/// </summary>
public class FolderTreeInfo
{
    /// <summary>
    /// The ID of the folder.
    /// </summary>
    [JsonPropertyName("folderId")]
    public required string Id { get; set; }

    /// <summary>
    /// The name of the folder.
    /// </summary>
    [JsonPropertyName("folderName")]
    public required string Name { get; set; }

    /// <summary>
    /// The total number of files in the folder.
    /// </summary>
    [JsonPropertyName("totalFiles")]
    public long TotalFiles { get; set; }

    /// <summary>
    /// The total size in bytes of all folders.
    /// </summary>
    [JsonPropertyName("totalFileSizeInBytes")]
    public long TotalFileSizeInBytes { get; set; }

    /// <summary>
    /// The list of folders returned.
    /// </summary>
    [JsonPropertyName("items")]
    public required List<FolderTreeNodeInfo> Items { get; set; }

    /// <summary>
    /// The total number of items in the workspace.
    /// </summary>
    [JsonPropertyName("count")]
    public long Count { get; set; }

    /// <summary>
    /// The limit configured.
    /// </summary>
    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    /// <summary>
    /// The offset configured.
    /// </summary>
    [JsonPropertyName("offset")]
    public int Offset { get; set; }

    /// <summary>
    /// Indicates whether the response is paginated.
    /// </summary>
    [JsonIgnore]
    public bool HasNextPage => this.Count > this.Offset + this.Limit;
}
