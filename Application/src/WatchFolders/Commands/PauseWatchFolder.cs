/*
 * Pauses a watch folder: it stops the filesystem watch, saves the Paused status, then sends
 * MediatR requests that pause the folder's batches and record an audit entry. An unknown id raises
 * NotFoundException before anything changes.
 */
using Ardalis.GuardClauses;
using Application.Common.Interfaces;
using MediatR;
using Application.WatchFolders.Services;
using Domain.Entities;
using Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands;

public record PauseWatchFolderCommand(long WatchFolderId) : IRequest;

public class PauseWatchFolderCommandHandler(
    IApplicationDbContext dbContext,
    IFolderWatcher folderWatcher,
    ISender sender,
    ILogger<PauseWatchFolderCommandHandler> logger)
    : IRequestHandler<PauseWatchFolderCommand>
{
    public async Task Handle(PauseWatchFolderCommand request,
        CancellationToken cancellationToken)
    {
        logger.LogInformation("Pausing watch folder {WatchFolderId}", request.WatchFolderId);

        var watchFolder = await dbContext.WatchFolders.FindAsync([request.WatchFolderId], cancellationToken);
        if (watchFolder is null)
        {
            throw new NotFoundException(nameof(WatchFolder), nameof(PauseWatchFolderCommand.WatchFolderId));
        }

        // The watch is removed before saving, so if SaveChangesAsync throws, the folder is no
        // longer watched while its stored status stays unchanged.
        folderWatcher.UnwatchFolder(watchFolder.Path);
        watchFolder.Status = WatchFolderStatus.Paused;
        await dbContext.SaveChangesAsync(cancellationToken);

        // Batches are paused only after the Paused status has been persisted, and the audit entry
        // is recorded last, once both steps have succeeded.
        await sender.Send(new Batches.Commands.PauseWatchFolderBatchesCommand
        {
            WatchFolderIds = [watchFolder.Id]
        }, cancellationToken);

        await sender.Send(new RecordAuditEntryCommand(
            $"Paused watch folder {watchFolder.Id}.", watchFolder.Id,
            WatchAuditEventCategory.WatchFolderManagement, watchFolder.Path, null, null),
            cancellationToken);

        logger.LogInformation("Paused watch folder {WatchFolderId}", request.WatchFolderId);
    }
}
