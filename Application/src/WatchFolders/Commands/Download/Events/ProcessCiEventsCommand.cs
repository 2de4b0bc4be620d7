/*
 * Works through the current user's pending CI events, up to 500 per run and oldest first, for
 * watch folders whose status is Enabled. Each event's type picks one mediator command that handles
 * it. Success marks the event Processed, while an exception raises its retry count. Each event is
 * saved on its own, so one bad event leaves the others' outcomes in place, and a summary count is
 * logged at the end.
 */
using Application.Common.Interfaces;
using Application.Users;
using CiApi.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

/// <summary>
/// Processes the current user's pending CI events for ready watch folders.
/// Events that fail three times are marked as Failed.
/// </summary>
public record ProcessCiEventsCommand() : IRequest;

public class ProcessCiEventsCommandHandler : IRequestHandler<ProcessCiEventsCommand>
{
    private readonly IApplicationDbContext dbContext;
    private readonly IMediator mediator;
    private readonly ICurrentUser user;
    private readonly ISender sender;
    private readonly ILogger<ProcessCiEventsCommandHandler> logger;

    public ProcessCiEventsCommandHandler(
        IApplicationDbContext dbContext,
        IMediator mediator,
        ICurrentUser user,
        ISender sender,
        ILogger<ProcessCiEventsCommandHandler> logger)
    {
        this.dbContext = dbContext;
        this.mediator = mediator;
        this.user = user;
        this.sender = sender;
        this.logger = logger;
    }

    public async Task Handle(ProcessCiEventsCommand request, CancellationToken cancellationToken)
    {
        // The includes load the directory, target directory and file that the commands and the
        // audit fallback read. Only Pending rows are selected, so Processed and Failed events
        // never return, while events below the retry limit stay Pending and are picked up again on
        // a later run.
        var events = await dbContext.CiEvents
            .Include(e => e.WatchDirectory)
            .Include(e => e.TargetWatchDirectory)
            .Include(e => e.WatchFile)
            .Where(e => e.WatchDirectory.WatchFolder.Status == WatchFolderStatus.Enabled)
            .Where(e => e.CreatedById == user.GetUserId())
            .Where(e => e.Status == CiEventStatus.Pending)
            .OrderBy(e => e.CreatedOn)
            .Take(500)
            .ToListAsync(cancellationToken);

        if (events.Count == 0)
            return;

        int processedCount = 0;
        int failedCount = 0;

        // Events run one at a time in CreatedOn order, and each is saved before the next starts,
        // so a later failure leaves earlier results committed.
        foreach (var ciEvent in events)
        {
            try
            {
                await ProcessCiEventAsync(ciEvent, cancellationToken);

                // This line is reached only when the routed command did not throw. Unsupported
                // types also land here after their audit entry, so they are marked Processed and
                // never retried.
                ciEvent.Status = CiEventStatus.Processed;
                await dbContext.SaveChangesAsync(cancellationToken);

                processedCount++;
            }
            catch (Exception ex)
            {
                // Tracked state is reset and only this event is re-attached before its retry
                // fields below are changed and saved.
                dbContext.ClearChangeTracker();
                dbContext.TrackEntities([ciEvent]);
                logger.LogError(ex, "Failed to process event {CiEventId}", ciEvent.CiEventId);
                // Example: an event at RetryCount 2 fails again and becomes 3, which reaches the
                // limit and sets it to Failed. At 0 or 1 it stays Pending.
                ciEvent.RetryCount++;
                if (ciEvent.RetryCount >= 3)
                    ciEvent.Status = CiEventStatus.Failed;
                // This save is not inside a try, so an exception here ends the whole batch and
                // skips the summary log.
                await dbContext.SaveChangesAsync(cancellationToken);

                failedCount++;
            }
        }

        logger.LogInformation(
            "Processed {ProcessedCount} events, failed {FailedCount}",
            processedCount, failedCount);
    }

    private async Task ProcessCiEventAsync(CiEvent ciEvent, CancellationToken cancellationToken)
    {
        // Each known type maps to one command that carries the whole event. Awaiting it lets that
        // command's exceptions reach the retry logic in Handle.
        switch (ciEvent.Type)
        {
            case CiApiEventTypes.CreateFolder:
                await mediator.Send(new ProcessCreateFolderCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.CreateAsset:
                await mediator.Send(new ProcessCreateAssetCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.RenameAsset:
                await mediator.Send(new ProcessRenameAssetCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.RenameFolder:
                await mediator.Send(new ProcessRenameFolderCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.MoveAsset:
                await mediator.Send(new ProcessMoveAssetCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.MoveFolder:
                await mediator.Send(new ProcessMoveFolderCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.CopyAsset:
                await mediator.Send(new ProcessCopyAssetCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.CopyFolder:
                await mediator.Send(new ProcessCopyFolderCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.TrashAsset:
                await mediator.Send(new ProcessTrashAssetCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.TrashFolder:
                await mediator.Send(new ProcessTrashFolderCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.UntrashAsset:
                await mediator.Send(new ProcessUntrashAssetCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.UntrashFolder:
                await mediator.Send(new ProcessUntrashFolderCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.DeleteAsset:
                await mediator.Send(new ProcessDeleteAssetCiEventsCommand(ciEvent), cancellationToken);
                break;
            case CiApiEventTypes.DeleteFolder:
                await mediator.Send(new ProcessDeleteFolderCiEventsCommand(ciEvent), cancellationToken);
                break;
            // An unrecognized type is not treated as an error. A warning is logged and a Health
            // audit entry is recorded for the watch folder, using the file path when the event has
            // a file and the directory path otherwise.
            default:
                logger.LogWarning("Unsupported event type {Type}", ciEvent.Type);
                await sender.Send(new RecordAuditEntryCommand(
                    $"Skipped - CI event type '{ciEvent.Type}' is not yet supported.",
                    ciEvent.WatchDirectory.WatchFolderId,
                    WatchAuditEventCategory.Health,
                    ciEvent.WatchFile?.Path ?? ciEvent.WatchDirectory.Path,
                    CiId: ciEvent.CiEventId), cancellationToken);
                break;
        }
    }
}
