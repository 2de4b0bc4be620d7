namespace CiApi.Models.UploadSessions;

/// <summary>
/// Response from creating an upload session
/// </summary>
public class CreateUploadSessionResponse
{
    public required string UploadPackageId { get; set; }
    public required UploadSessionCredentials Credentials { get; set; }
    public List<UploadSessionResponseItem> Items { get; set; } = [];
    /// <summary>
    /// Items and Errors default to empty lists, so a response missing either array still enumerates
    /// without a null check.
    /// </summary>
    public List<UploadSessionErrorItem> Errors { get; set; } = [];
}
