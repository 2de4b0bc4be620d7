/*
 * Event data saying an upload was stopped, with its upload and asset ids.
 */
namespace Application.Uploads.Models;

public class UploadStoppedEvent(string id, string type) : ApplicationEvent(id, type), IUploadEventData
{
    public string? UploadId { get; set; }
    public string? AssetId { get; set; }
}
