/*
 * Contract for upload event payloads carrying settable UploadId and AssetId strings.
 */
namespace Application.Uploads.Models;

public interface IUploadEventData
{
    string UploadId { get; set; }
    string AssetId { get; set; }
}
