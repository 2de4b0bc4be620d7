/*
 * Handles a delete-asset event by logging its CiAssetId and returning a completed task, without
 * changing any data.
 */
namespace Application.WatchFolders.Commands.Download.Events;

/// <summary>
/// Carries the single CI event to be handled, with no reply value.
/// </summary>
public record ProcessDeleteAssetCiEventsCommand(CiEvent DeleteAssetEvent) : IRequest;

public class ProcessDeleteAssetCiEventsCommandHandler(IApplicationDbContext dbContext, ILogger<ProcessDeleteAssetCiEventsCommandHandler> logger) : IRequestHandler<ProcessDeleteAssetCiEventsCommand>
{
    public Task Handle(ProcessDeleteAssetCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing delete asset event {CiAssetId}", request.DeleteAssetEvent.CiAssetId);
        return Task.CompletedTask;
    }
}
