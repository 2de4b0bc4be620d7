/*
 * Reconciles the current user's in-progress watch files against the batch items that carry their
 * transfers, taking at most 100 files per call. For each file it uses the newest batch item by
 * CreatedOn. A completed transfer becomes Completed, and a failed, canceled or missing one becomes
 * Failed. Any other status is left in progress. Each outcome is sent as an audit entry through the
 * mediator, and per-directory completed and failed counts are tallied in memory. The status
 * changes are saved once, and only after that save are the directory count updates and their audit
 * entries sent.
 */
using Application.Common.Interfaces;
using Application.Users;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Domain.Entities;
using Domain.Enums;

namespace Application.WatchFolders.Commands;

/// <summary>
/// Handles ReconcileWatchFoldersCommand with no result; the request object itself is never read, so
/// only the current user scopes the work.
/// </summary>
public class ReconcileWatchFoldersCommandHandler : IRequestHandler<ReconcileWatchFoldersCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ISender _sender;
    /// <summary>
    /// Supplies the user id that limits both the watch files and the batch items to the caller's
    /// own records.
    /// </summary>
    private readonly ICurrentUser _user;
    private readonly ILogger<ReconcileWatchFoldersCommandHandler> _logger;

    public ReconcileWatchFoldersCommandHandler(
        IApplicationDbContext context, 
        ISender sender, 
        ICurrentUser user, 
        ILogger<ReconcileWatchFoldersCommandHandler> logger)
    {
        _context = context;
        _sender = sender;
        _user = user;
        _logger = logger;
    }

    /// <summary>
    /// The steps run in a fixed order: load, classify each file, save, then send directory counts.
    /// The count updates follow SaveChangesAsync, so they are sent only if saving the statuses did
    /// not throw.
    /// </summary>
    public async Task Handle(ReconcileWatchFoldersCommand request, CancellationToken cancellationToken)
    {
        // Get all watch files that sync has queued in a batch
        var watchFiles = await _context.WatchFiles
            .Include(wf => wf.WatchDirectory.WatchFolder)
            .Where(wf => wf.CreatedById == _user.GetUserId()!.Value 
                     && wf.SyncStatus == WatchFolderSyncStatus.InProgress)
            .Take(100)
            .ToListAsync(cancellationToken);

        // With no in-progress files, the method returns before reading batch items, saving or
        // sending any command.
        if (watchFiles.Count == 0)
            return;

        _logger.LogInformation("Found {Count} watch files to reconcile", watchFiles.Count);

        // Get batch items associated with these watch files
        var watchFileIds = watchFiles.Select(wf => wf.Id).ToList();
        // Maps each watch file id to one batch item, the newest by CreatedOn. For example, a file
        // with an earlier failed item and a later completed one is treated as completed. Files
        // with no item are absent from the map.
        var batchItems = await _context.BatchItems
            .Where(item => item.CreatedById == _user.GetUserId())
            .Where(item => item.WatchFileId != null 
                && watchFileIds.Contains(item.WatchFileId.Value))
            .GroupBy(item => item.WatchFileId!.Value)
            .ToDictionaryAsync(g => g.Key, g => g.OrderByDescending(item => item.CreatedOn).First(), cancellationToken);

        // Keyed by WatchDirectoryId, so all files in one directory add to the same delta entry.
        var directoryCountDeltas = new Dictionary<long, DirectoryCountDeltas>();
        var reconciledCount = 0;
        var failedCount = 0;

        // Update watch files based on batch item status
        foreach (var watchFile in watchFiles)
        {
            // Track directory stats
            if (!directoryCountDeltas.ContainsKey(watchFile.WatchDirectoryId))
            {
                // The path and folder id come from the first file seen in that directory, read
                // through the WatchDirectory loaded by the Include above.
                directoryCountDeltas[watchFile.WatchDirectoryId] = new DirectoryCountDeltas
                {
                    Path = watchFile.WatchDirectory.Path,
                    WatchFolderId = watchFile.WatchDirectory.WatchFolderId
                };
            }

            // A file with no batch item at all is marked Failed and adds one to its
            // directory's failed count.
            if (!batchItems.TryGetValue(watchFile.Id, out var batchItem))
            {
                // No batch item found - mark as failed
                _logger.LogWarning("No batch item found for watch file {WatchFileId}", watchFile.Id);
                watchFile.SyncStatus = WatchFolderSyncStatus.Failed;
                failedCount++;
                directoryCountDeltas[watchFile.WatchDirectoryId].FailedCountDelta++;

                await _sender.Send(new RecordAuditEntryCommand(
                    "Transfer not found - marking as failed.",
                    watchFile.WatchDirectory.WatchFolderId,
                    WatchAuditEventCategory.Execution,
                    watchFile.Path,
                    null,
                    null), cancellationToken);
                    
                continue;
            }

            // Update based on batch item status
            switch (batchItem.TransferStatus)
            {
                // TransferStatus values other than these three have no case, so the file keeps
                // InProgress, adds to no counter and matches the loading query again on a later
                // run.
                case TransferStatus.Completed:
                    // Despite its name, reconciledCount counts only completed files; failures go
                    // to failedCount.
                    reconciledCount++;
                    watchFile.SyncStatus = WatchFolderSyncStatus.Completed;
                    directoryCountDeltas[watchFile.WatchDirectoryId].CompletedCountDelta++;

                    await _sender.Send(new RecordAuditEntryCommand(
                        "Transfer completed successfully.",
                        watchFile.WatchDirectory.WatchFolderId,
                        WatchAuditEventCategory.Execution,
                        watchFile.Path,
                        null,
                        null), cancellationToken);

                    break;

                // Failed and Canceled both mark the file Failed and count as failures; only the
                // audit message tells them apart.
                case TransferStatus.Failed:
                case TransferStatus.Canceled:
                    failedCount++;
                    watchFile.SyncStatus = WatchFolderSyncStatus.Failed;
                    directoryCountDeltas[watchFile.WatchDirectoryId].FailedCountDelta++;

                    await _sender.Send(new RecordAuditEntryCommand(
                        batchItem.TransferStatus == TransferStatus.Canceled 
                            ? "Transfer canceled." 
                            : "Transfer failed.",
                        watchFile.WatchDirectory.WatchFolderId,
                        WatchAuditEventCategory.Execution,
                        watchFile.Path,
                        null,
                        null), cancellationToken);
                    break;
            }
        }

        // Log reconciliation summary
        if (reconciledCount + failedCount > 0)
        {
            // The first placeholder gets the total and the second gets the completed count. For
            // example, 3 completed and 2 failed log "Reconciled 5 watch files: 3 completed, 2
            // failed".
            _logger.LogInformation("Reconciled {ReconciledCount} watch files: {CompletedCount} completed, {FailedCount} failed",
                reconciledCount + failedCount, reconciledCount, failedCount);
        }

        // Save all changes
        await _context.SaveChangesAsync(cancellationToken);

        foreach (var deltas in directoryCountDeltas)
        {
            // A directory gets an entry as soon as one of its files is looked at, even if that
            // file's item is still in progress; the check skips directories whose deltas both stayed
            // zero.
            if (deltas.Value.CompletedCountDelta > 0L || deltas.Value.FailedCountDelta > 0L)
            {
                // Only the completed and failed deltas come from this run, and the three other
                // count arguments are passed as zero. For example, directory 12 with 2 completed
                // and 1 failed sends (12, 0, 0, 0, 2, 1), then an audit entry reading "2
                // completed, 1 failed".
                UpdateDirectoryCountsCommand command = new UpdateDirectoryCountsCommand(
                    deltas.Key, 
                    0L,
                    0L,
                    0L,
                    deltas.Value.CompletedCountDelta, 
                    deltas.Value.FailedCountDelta);
                
                await _sender.Send(command, cancellationToken);

                await _sender.Send(new RecordAuditEntryCommand(
                        $"Updated directory stats - {deltas.Value.CompletedCountDelta} completed, {deltas.Value.FailedCountDelta} failed.",
                        deltas.Value.WatchFolderId,
                        WatchAuditEventCategory.Execution,
                        deltas.Value.Path,
                        null,
                        null), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Holds one directory's tally for a single Handle call. Path and WatchFolderId are kept for
    /// the audit entry sent after that directory's counts are updated.
    /// </summary>
    private class DirectoryCountDeltas
    {
        public required string Path { get; set; }
        public long SizeDelta { get; set; }
        public long FileCountDelta { get; set; }
        public long FolderCountDelta { get; set; }
        public long CompletedCountDelta { get; set; }
        public long FailedCountDelta { get; set; }
        public required long WatchFolderId { get; set; }
    }
}
