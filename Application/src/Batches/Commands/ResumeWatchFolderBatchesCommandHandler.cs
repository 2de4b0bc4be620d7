/*
 * Resumes the current user's paused watch folder batches: those in the requested watch folders or,
 * when none are named, those whose watch folder is enabled. The handler first collects the
 * matching batch IDs. It then loads those batches untracked and hands each one to the transfer
 * tracker. Last, two bulk statements update the database: the batches become InProgress and their
 * failed, paused or canceled items become Queued. Each count is logged only when it is nonzero.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

/// <summary>
/// Handles <see cref="ResumeWatchFolderBatchesCommand"/> by resuming paused watch folder batches
/// so they start transferring again automatically.
/// </summary>
public class ResumeWatchFolderBatchesCommandHandler : IRequestHandler<ResumeWatchFolderBatchesCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _currentUser;
    private readonly ITransferTracker _transferTracker;
    private readonly ILogger<ResumeWatchFolderBatchesCommandHandler> _logger;

    public ResumeWatchFolderBatchesCommandHandler(
        IApplicationDbContext context,
        ICurrentUser currentUser,
        ITransferTracker transferTracker,
        ILogger<ResumeWatchFolderBatchesCommandHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _transferTracker = transferTracker;
        _logger = logger;
    }

    public async Task Handle(ResumeWatchFolderBatchesCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();

        // This untracked read limits candidates to paused batches that the current user created
        // and that are tied to a watch folder.
        var watchFolderBatchesQuery = _context.BatchTransfers
            .AsNoTracking()
            .Where(b => b.CreatedById == userId
                     && b.TransferStatus == BatchTransferStatus.Paused
                     && b.WatchFolderId != null);

        // An explicit ID list replaces the enabled check. With IDs [3, 7], paused batches of
        // folders 3 and 7 resume even if a folder is not enabled. With an empty list, only batches
        // whose folder is Enabled qualify.
        if (request.WatchFolderIds.Count > 0)
        {
            watchFolderBatchesQuery = watchFolderBatchesQuery
                .Where(b => b.WatchFolderId != null && request.WatchFolderIds.Contains(b.WatchFolderId.Value));
        }
        else
        {
            watchFolderBatchesQuery = watchFolderBatchesQuery
                .Where(b => b.WatchFolder != null && b.WatchFolder.Status == WatchFolderStatus.Enabled);
        }

        // The ID set feeds the later Contains filters. If it is empty, every following query and
        // update matches nothing, so the method ends with no change and no log.
        var batchIdsToResume = await watchFolderBatchesQuery
            .Select(b => b.Id)
            .ToHashSetAsync(cancellationToken);

        if (batchIdsToResume.Count > 0)
        {
            _logger.LogInformation(
                "Resuming {Count} paused watch folder batches for user {UserId}",
                batchIdsToResume.Count, userId);
        }

        // The batches are loaded again by ID so the tracker gets full entities. They are untracked
        // and still show Paused when passed in, because the status update runs afterwards.
        var batchesToResume = await _context.BatchTransfers
            .AsNoTracking()
            .Where(batch => batchIdsToResume.Contains(batch.Id))
            .ToListAsync(cancellationToken);

        foreach (var batch in batchesToResume)
        {
            _transferTracker.ResumeBatch(batch);
        }

        // ExecuteUpdateAsync runs as a direct bulk UPDATE outside the change tracker and returns
        // the number of affected rows. The user filter is checked again here.
        var resumedBatchCount = await _context.BatchTransfers
            .Where(b => b.CreatedById == userId && batchIdsToResume.Contains(b.Id))
            .ExecuteUpdateAsync(
                b => b.SetProperty(bt => bt.TransferStatus, BatchTransferStatus.InProgress),
                cancellationToken);

        // Only items that failed, were paused or were canceled go back to Queued. Items in any
        // other status keep their status.
        var resumedCount = await _context.BatchItems
            .Where(item => item.CreatedById == userId &&
                           batchIdsToResume.Contains(item.BatchId) &&
                           (item.TransferStatus == TransferStatus.Failed ||
                            item.TransferStatus == TransferStatus.Paused ||
                            item.TransferStatus == TransferStatus.Canceled))
            .ExecuteUpdateAsync(
                item => item.SetProperty(bi => bi.TransferStatus, TransferStatus.Queued),
                cancellationToken);

        if (resumedBatchCount > 0)
        {
            _logger.LogInformation(
                "Resumed {Count} watch folder batches for user {UserId}",
                resumedBatchCount, userId);
        }

        if (resumedCount > 0)
        {
            _logger.LogInformation(
                "Resumed {Count} transfers for user {UserId}",
                resumedCount, userId);
        }
    }
}
