/*
 * Handles the trash-asset command by logging the event's CI asset id only.
 */
using Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

public class ProcessTrashAssetCiEventsCommandHandler(ILogger<ProcessTrashAssetCiEventsCommandHandler> logger)
    : IRequestHandler<ProcessTrashAssetCiEventsCommand>
{
    /// <summary>
    /// Returns a completed task without touching the database or the disk.
    /// </summary>
    public Task Handle(ProcessTrashAssetCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing trash asset event {CiAssetId}", request.TrashAssetEvent.CiAssetId);
        return Task.CompletedTask;
    }
}
