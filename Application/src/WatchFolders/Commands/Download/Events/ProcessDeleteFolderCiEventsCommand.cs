/*
 * Handles a delete-folder event by logging the target watch directory id and returning a completed
 * task, with no database or disk changes.
 */
using Application.Common.Interfaces;
using Domain.Entities;

namespace Application.WatchFolders.Commands.Download.Events;

/// <summary>
/// Wraps the single CI event whose TargetWatchDirectoryId gets logged.
/// </summary>
public record ProcessDeleteFolderCiEventsCommand(CiEvent DeleteFolderEvent) : IRequest;

public class ProcessDeleteFolderCiEventsCommandHandler(ILogger<ProcessDeleteFolderCiEventsCommandHandler> logger) : IRequestHandler<ProcessDeleteFolderCiEventsCommand>
{
    public Task Handle(ProcessDeleteFolderCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing delete folder event {WatchDirectoryId}", request.DeleteFolderEvent.TargetWatchDirectoryId);
        return Task.CompletedTask;
    }
}
