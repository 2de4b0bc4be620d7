/*
 * Event data for one progress report of an upload: completion, byte counts, current and average
 * rate, connection counts and the numbers of the parts already sent.
 */
namespace Application.Uploads.Models;

public class UploadProgressEvent(string id, string type) : ApplicationEvent(id, type), IUploadEventData
{
    public float Progress { get; set; }
    public long BytesPerSecond { get; set; }
    public long AverageBytesPerSecond { get; set; }
    public int ActiveConnections { get; set; }
    public int TargetConnections { get; set; }
    public List<int>? UploadedParts { get; set; }
    public string? UploadId { get; set; }
    public string? AssetId { get; set; }
    public long UploadedBytes { get; set; }
}
