namespace CiApi.Models.UploadSessions;

/// <summary>
/// Response item for a successfully registered asset in an upload session
/// </summary>
public class UploadSessionResponseItem
{
    /// <summary>
    /// Id is the asset created for this item; CorrelationId ties it back to the submitted item.
    /// </summary>
    public required string Id { get; set; }
    public required string CorrelationId { get; set; }
    public required string Name { get; set; }
    public required long Size { get; set; }
    public required string FolderId { get; set; }
    /// <summary>
    /// S3Key is the object key for this item within the session's credential bucket.
    /// </summary>
    public required string S3Key { get; set; }
}
