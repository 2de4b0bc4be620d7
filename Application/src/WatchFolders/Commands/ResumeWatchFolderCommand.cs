/*
 * Re-enables a stored watch folder. It loads the folder by id and throws NotFoundException when
 * none exists. It restarts file watching for upload folders, marks the folder Enabled and flagged
 * for rescan, and saves. It then sends two follow-up commands through MediatR: one resumes batch
 * creation and one records an audit entry. Both are sent after the save, so if either fails the
 * folder stays enabled in the database.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Application.Batches.Commands;
using Application.Common.Interfaces;
using Application.WatchFolders.Services;
using Ardalis.GuardClauses;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands;

public record ResumeWatchFolderCommand(long WatchFolderId) : IRequest;

public class ResumeWatchFolderCommandHandler : IRequestHandler<ResumeWatchFolderCommand>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly IFolderWatcher _folderWatcher;
    private readonly ISender _sender;
    private readonly ILogger<ResumeWatchFolderCommandHandler> _logger;

    public ResumeWatchFolderCommandHandler(
        IApplicationDbContext dbContext,
        IFolderWatcher folderWatcher,
        ISender sender,
        ILogger<ResumeWatchFolderCommandHandler> logger)
    {
        _dbContext = dbContext;
        _folderWatcher = folderWatcher;
        _sender = sender;
        _logger = logger;
    }

    public async Task Handle(ResumeWatchFolderCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Resuming watch folder {WatchFolderId}", request.WatchFolderId);

        // FindAsync can return an already tracked instance without a query, and the changes below
        // are saved through this same context.
        var watchFolder = await _dbContext.WatchFolders.FindAsync(
            new object[] { request.WatchFolderId }, cancellationToken);

        if (watchFolder == null)
        {
            // The second argument is the literal text "WatchFolderId" produced by nameof, not the
            // requested id's value.
            throw new NotFoundException("WatchFolder", nameof(request.WatchFolderId));
        }

        // Restarts the file watch of an upload folder before the status change is saved. If saving
        // fails, the folder is still being watched while its stored status is unchanged.
        if (watchFolder.Direction == WatchFolderDirection.UploadToCi)
            _folderWatcher.WatchFolder(watchFolder.Path, watchFolder.Id);
        watchFolder.Status = WatchFolderStatus.Enabled;
        // Setting this makes an enabled upload folder eligible for ScanLocalWatchFoldersCommand,
        // which selects only enabled UploadToCi folders with NeedsRescan set. A resumed download
        // folder keeps the flag, but that scan never picks it up.
        watchFolder.NeedsRescan = true;
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Also resume batch creation
        await _sender.Send(new ResumeWatchFolderBatchesCommand
        {
            WatchFolderIds = new List<long> { watchFolder.Id }
        }, cancellationToken);

        // Only ResourcePath is passed by name, so PreviousResourcePath and CiId stay null in the
        // audit entry.
        await _sender.Send(new RecordAuditEntryCommand(
            $"Resumed watch folder {watchFolder.Id}.",
            watchFolder.Id,
            WatchAuditEventCategory.WatchFolderManagement,
            ResourcePath: watchFolder.Path), cancellationToken);

        _logger.LogInformation("Resumed watch folder {WatchFolderId}", request.WatchFolderId);
    }
}
