/*
 * Handles the trash-folder command by logging the event's target watch directory id only.
 */
using Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

public class ProcessTrashFolderCiEventsCommandHandler(ILogger<ProcessTrashFolderCiEventsCommandHandler> logger)
    : IRequestHandler<ProcessTrashFolderCiEventsCommand>
{
    /// <summary>
    /// No database or filesystem change happens, and the handler completes synchronously.
    /// </summary>
    public Task Handle(ProcessTrashFolderCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing trash folder event {WatchDirectoryId}", request.TrashFolderEvent.TargetWatchDirectoryId);
        return Task.CompletedTask;
    }
}
