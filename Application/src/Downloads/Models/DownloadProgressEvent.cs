/*
 * Progress snapshot published for each progress callback from the downloader, with progress,
 * current and average speed, active and target connection counts, and the numbers of finished
 * parts.
 */
namespace Application.Downloads.Models;

internal class DownloadProgressEvent : ApplicationEvent, IDownloadEventData
{
    public float Progress { get; set; }
    public long BytesPerSecond { get; set; }
    public long AverageBytesPerSecond { get; set; }
    public int ActiveConnections { get; set; }
    public int TargetConnections { get; set; }
    public string DownloadId { get; set; }

    public List<int> DownloadedParts { get; set; }
    public long DownloadedBytes { get; set; }

    public DownloadProgressEvent(string id, string type) : base(id, type)
    {
    }
}
