/*
 * Event payload holding upload and asset identifiers plus a part count; the constructor's id and
 * type go to the base event.
 */
namespace Application.Uploads.Models;

public class UploadAssetCreatedEvent : ApplicationEvent, IUploadEventData
{
    public int PartCount { get; set; }

    public UploadAssetCreatedEvent(string id, string type) : base(id, type)
    {
    }

    public string UploadId { get; set; } = default!;

    public string AssetId { get; set; } = default!;

    public string CiAssetId { get; set; } = default!;
}
