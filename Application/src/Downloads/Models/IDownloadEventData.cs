/*
 * Contract for download event payloads, each carrying a settable DownloadId string.
 */
namespace Application.Downloads.Models;

public interface IDownloadEventData
{
    string DownloadId { get; set; }
}
