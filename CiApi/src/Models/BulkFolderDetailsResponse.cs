namespace CiApi.Models;

/// <summary>
/// Represents the response from the CI API for folder details.
/// </summary>
public class BulkFolderDetailsResponse
{
    /// <summary>
    /// The folders found in the account.
    /// </summary>
    public List<FolderContentItem> Items { get; set; } = [];
}
