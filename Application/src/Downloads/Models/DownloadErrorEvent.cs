/*
 * Notification for a failed download, carrying the exception's message and stack trace alongside
 * the download id.
 */
namespace Application.Downloads.Models;

internal class DownloadErrorEvent : ApplicationEvent, IDownloadEventData
{
    public string DownloadId { get; set; }
    public string Message { get; set; }
    public string StackTrace { get; set; }

    public DownloadErrorEvent(string id, string type) : base(id, type)
    {
    }
}
