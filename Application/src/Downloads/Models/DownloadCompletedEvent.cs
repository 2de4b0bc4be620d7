/*
 * Notification published after a download's start step returns without an exception.
 */
namespace Application.Downloads.Models;

internal class DownloadCompletedEvent : ApplicationEvent, IDownloadEventData
{
    public string DownloadId { get; set; }

    public DownloadCompletedEvent(string id, string type) : base(id, type)
    {
    }
}
