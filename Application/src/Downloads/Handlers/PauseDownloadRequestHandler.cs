/*
 * Pauses a running download found by id in the shared registry, removing the entry first; an
 * unknown id only logs a warning. After removal, pause and cancel requests can no longer reach
 * that download until a resume request registers a new one under the id.
 */
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.Downloads.Handlers;

public class PauseDownloadRequestHandler : IRequestHandler<PauseDownloadRequest>
{
    private readonly ILogger<PauseDownloadRequestHandler> _loggingService;


    public PauseDownloadRequestHandler(ILogger<PauseDownloadRequestHandler> loggingService)
    {
        _loggingService = loggingService;
    }
    public Task Handle(PauseDownloadRequest request, CancellationToken cancellationToken)
    {
        DownloadStaticMembers.RunningDownloads.TryRemove(request.DownloadId, out var download);
        if (download == null)
        {
            _loggingService.LogWarning($"Attempted to pause download with id {request.DownloadId}, but it was not found");
            return Task.CompletedTask;
        }
        download.Pause();
        return Task.CompletedTask;
    }
}
