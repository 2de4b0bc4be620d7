namespace CiApi.Models;

/// <summary>
/// Represents a created folder in the response.
/// </summary>
public class CreateFolderResponse
{
    /// <summary>
    /// The name of the created folder.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// The CI folder ID of the created folder.
    /// </summary>
    public required string FolderId { get; set; }

    /// <summary>
    /// The parent folder ID of the created folder.
    /// </summary>
    public required string ParentId { get; set; }

    /// <summary>
    /// The workspace ID of the created folder.
    /// </summary>
    public required string WorkspaceId { get; set; }
}
