/*
 * Resumes every paused batch that the current user created and that has no watch folder. The
 * matching ids are read first and reused in every later query. The tracker gets untracked copies
 * loaded before the bulk updates, so those copies still carry their paused state. Bulk updates
 * then mark the batches in progress and requeue their canceled, failed or paused items.
 */
using Application.Common.Interfaces;
using Application.Users;
using Application.Services;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

public record ResumeAllUserBatchesCommand : IRequest;

public class ResumeAllUserBatchesCommandHandler(
    IApplicationDbContext context,
    ICurrentUser currentUser,
    ITransferTracker transferTracker,
    ILogger<ResumeAllUserBatchesCommandHandler> logger) : IRequestHandler<ResumeAllUserBatchesCommand>
{
    public async Task Handle(ResumeAllUserBatchesCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUser.GetUserId();

        // A set of ids becomes an IN filter in the later queries; when it is empty, every later
        // query matches no rows and nothing is logged.
        var batchIdsToResume = await context.BatchTransfers
            .Where(b => b.CreatedById == userId &&
                        b.TransferStatus == BatchTransferStatus.Paused &&
                        b.WatchFolderId == null)
            .Select(b => b.Id)
            .ToHashSetAsync(cancellationToken);

        if (batchIdsToResume.Count > 0)
            logger.LogInformation("Resuming {Count} paused batches for user {UserId}", batchIdsToResume.Count, userId);

        // AsNoTracking keeps these copies out of the change tracker, so they do not interfere with
        // the bulk updates below.
        var billingBatches = await context.BatchTransfers.AsNoTracking()
            .Where(batch => batchIdsToResume.Contains(batch.Id))
            .ToListAsync(cancellationToken);

        foreach (var batch in billingBatches)
        {
            transferTracker.ResumeBatch(batch);
        }
        
        // ExecuteUpdateAsync runs directly in the database, bypassing tracked entities, and
        // returns the number of rows changed, which drives the log below.
        var resumedBatchCount = await context.BatchTransfers
            .Where(b => b.CreatedById == userId && batchIdsToResume.Contains(b.Id))
            .ExecuteUpdateAsync(b => b
                .SetProperty(bt => bt.TransferStatus, BatchTransferStatus.InProgress)
                .SetProperty(bt => bt.PauseSource, (BatchPauseSource?)null)
                .SetProperty(bt => bt.HasAvailableDiskSpace, true),
                cancellationToken);

        // Only items in the chosen batches and in one of these three states are reset; items in
        // any other state keep their status.
        var resumedTransferCount = await context.BatchItems
            .Where(item => item.CreatedById == userId &&
                           batchIdsToResume.Contains(item.BatchId) &&
                           (item.TransferStatus == TransferStatus.Canceled ||
                            item.TransferStatus == TransferStatus.Failed ||
                            item.TransferStatus == TransferStatus.Paused))
            .ExecuteUpdateAsync(item => item.SetProperty(bi => bi.TransferStatus, TransferStatus.Queued),
                cancellationToken);

        if (resumedBatchCount > 0)
            logger.LogInformation("Resumed {Count} batches for user {UserId}", resumedBatchCount, userId);

        if (resumedTransferCount > 0)
            logger.LogInformation("Resumed {Count} transfers for user {UserId}", resumedTransferCount, userId);
    }
}
