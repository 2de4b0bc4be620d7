/*
 * Notification published when a download stops because it was paused, keyed by its download id.
 */
namespace Application.Downloads.Models;

internal class DownloadPausedEvent : ApplicationEvent, IDownloadEventData
{
    public string DownloadId { get; set; }

    public DownloadPausedEvent(string id, string type) : base(id, type)
    {
    }
}
