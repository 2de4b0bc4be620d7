namespace CiApi.Models.UploadSessions;

/// <summary>
/// A single asset item in an upload session
/// </summary>
public class UploadSessionAssetItem
{
    /// <summary>
    /// CorrelationId lets the caller match each returned item or error back to the asset it sent.
    /// </summary>
    public required string CorrelationId { get; set; }

    public required string Name { get; set; }

    public required long Size { get; set; }

    public required string FolderId { get; set; }
}
