/*
 * Notification published when a download is cancelled, keyed by its download id.
 */
namespace Application.Downloads.Models;

internal class DownloadCanceledEvent : ApplicationEvent, IDownloadEventData
{
    public string DownloadId { get; set; }

    public DownloadCanceledEvent(string id, string type) : base(id, type)
    {
    }
}
