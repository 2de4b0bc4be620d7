/*
 * Carries one progress snapshot for an asset: progress value, completed and sent bytes, current
 * and average speed, connection counts, and newly completed parts.
 */
using Amazon.S3.Model;

namespace Uploader.Services;

public class OverallUploadProgressArgs
{
    public string AssetId { get; set; }
    public float Progress { get; set; }
    public long UploadedBytes { get; set; }
    public long BytesPerSecond { get; set; }
    public long AverageBytesPerSecond { get; set; }
    public int ActiveConnections { get; set; }
    public int TargetConnections { get; set; }
    public List<Uploader.Models.FilePart> CompletedParts { get; set; }
    public required long SentBytes { get; set; }
}
