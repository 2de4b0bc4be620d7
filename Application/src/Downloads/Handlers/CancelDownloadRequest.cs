/*
 * Request naming the download to cancel; the handler reads only DownloadId.
 */
namespace Application.Downloads.Handlers;

public class CancelDownloadRequest : IApplicationRequest
{
    public string DownloadId { get; set; }
    public string Id { get; set; }
}
