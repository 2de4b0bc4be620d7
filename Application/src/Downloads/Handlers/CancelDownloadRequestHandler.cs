/*
 * Cancels a running download by taking it out of the shared RunningDownloads registry by id and
 * calling CancelAsync on it; an unknown id only logs a warning. Since the entry is already gone,
 * the key-and-value TryRemove in DownloadAssetAsync's finally block finds nothing to remove.
 */
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.Downloads.Handlers;

public class CancelDownloadRequestHandler : IRequestHandler<CancelDownloadRequest>
{
    private readonly ILogger<CancelDownloadRequestHandler> _loggingService;


    public CancelDownloadRequestHandler(ILogger<CancelDownloadRequestHandler> loggingService)
    {
        _loggingService = loggingService;
    }
    public Task Handle(CancelDownloadRequest request, CancellationToken cancellationToken)
    {
        DownloadStaticMembers.RunningDownloads.TryRemove(request.DownloadId, out var download);
        if (download == null)
        {
            _loggingService.LogWarning($"Attempted to cancel download with id {request.DownloadId}, but it was not found");
            return Task.CompletedTask;
        }
        download.CancelAsync();
        return Task.CompletedTask;
    }
}
