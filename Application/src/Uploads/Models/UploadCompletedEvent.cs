/*
 * Event payload holding upload and asset identifiers; the constructor's id and type go to the base
 * event.
 */
namespace Application.Uploads.Models;

public class UploadCompletedEvent : ApplicationEvent, IUploadEventData
{
    public UploadCompletedEvent(string id, string type) : base(id, type)
    {
    }

    public string UploadId { get; set; } = default!;


    public string AssetId { get; set; } = default!;
}
