namespace CiApi.Models;

/// <summary>
/// Request to create multiple folders in bulk.
/// </summary>
public class CreateFolderRequest
{
    /// <summary>
    /// The name of the folder to create.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// The CI folder ID to create the folder in.
    /// </summary>
    public required string ParentFolderId { get; set; }

    /// <summary>
    /// The CI catalog id to create the folder in. Or the CI workspace id to create the folder in.
    /// </summary>
    public required string SpaceId { get; set; }

    /// <summary>
    /// Whether the folder is in a catalog (or in a Workspace).
    /// </summary>
    public required bool IsCatalog { get; set; }

    /// <summary>
    /// The current user's CI id. Only necessary if <see cref="IsCatalog"/> is set to true.
    /// </summary>
    public required string CiUserId { get; set; }
}
