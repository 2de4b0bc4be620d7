/*
 * Request naming the download to pause; the handler reads only DownloadId.
 */
namespace Application.Downloads.Handlers;

public class PauseDownloadRequest : IApplicationRequest
{
    public string DownloadId { get; set; }
    public string Id { get; set; }
}
