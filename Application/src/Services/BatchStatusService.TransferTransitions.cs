using Application.Common.Interfaces;
using Application.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Domain.Entities;
using Domain.Enums;

namespace Application.Services;

public partial class BatchStatusService
{
    /// <summary>
    /// Transitions batches based on item upload status:
    /// 1. TransferStatus: InProgress -> Completed - when all upload items are Uploaded
    /// 2. TransferStatus: InProgress -> Failed - when, once prepared, at least one upload item failed and
    ///    cannot retry, and every other upload item is either Uploaded or failed without retry
    /// </summary>
    public async Task UpdateBatchTransitionsAsync(CancellationToken cancellationToken = default)
    {
        // 1. Transition TransferStatus: InProgress -> Completed
        // Get batch IDs for prepared InProgress batches whose upload items are all uploaded
        var completedBatchIds = await context.BatchTransfers
            .Where(b => b.CreatedById == user.GetUserId())
            .Where(b => b.PrepareStatus == PrepareStatus.Ready)
            .Where(b => b.TransferStatus == BatchTransferStatus.InProgress)
            .Where(b => context.BatchItems
                .Where(i => i.Type == BatchItemType.Asset)
                .Where(i => i.BatchId == b.Id)
                .All(i => i.TransferStatus == TransferStatus.Completed))
            .Select(b => b.Id)
            .ToListAsync(cancellationToken);

        // All() is true when a batch has no upload items, so a prepared in-progress batch with
        // only non-upload items, or none at all, is marked Completed here. The guard skips the
        // UPDATE round trip when nothing matched.
        if (completedBatchIds.Count > 0)
        {
            logger.LogInformation("✅ Batch Transition: TransferStatus InProgress -> Completed for {Count} batches", completedBatchIds.Count);
            // ExecuteUpdateAsync writes straight to the database without SaveChanges and without
            // the change tracker, so BatchTransfer entities already loaded in this context keep
            // their old TransferStatus.
            await context.BatchTransfers
                .Where(batch => completedBatchIds.Contains(batch.Id))
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(batch => batch.TransferStatus, batch => BatchTransferStatus.Completed)
                    .SetProperty(batch => batch.CompletedOn, batch => DateTime.UtcNow),
                    cancellationToken);
        }

        // 2. Transition TransferStatus: InProgress -> Failed
        // Get batch IDs for prepared InProgress batches with a failed upload item that cannot retry,
        // where all other upload items are uploaded or failed without retry
        var failedBatchIds = await context.BatchTransfers
            .Where(b => b.CreatedById == user.GetUserId())
            .Where(b => b.PrepareStatus == PrepareStatus.Ready)
            .Where(b => b.TransferStatus == BatchTransferStatus.InProgress)
            .Where(b => context.BatchItems
                    .Where(i => i.Type == BatchItemType.Asset)
                    .Where(i => i.BatchId == b.Id)
                    .Any(i => i.TransferStatus == TransferStatus.Failed && !i.CanRetry)
                && context.BatchItems
                    .Where(i => i.Type == BatchItemType.Asset)
                    .Where(i => i.BatchId == b.Id)
                    .All(i => (i.TransferStatus == TransferStatus.Failed && !i.CanRetry)
                           || i.TransferStatus == TransferStatus.Completed))
            .Select(b => b.Id)
            .ToListAsync(cancellationToken);

        // This set never overlaps the completed set, because it needs at least one failed upload
        // item and the completed set needs every upload item to be uploaded. A batch with any
        // retryable failure or an unfinished upload item stays InProgress until a later run.
        if (failedBatchIds.Count > 0)
        {
            logger.LogInformation("❌ Batch Transition: TransferStatus InProgress -> Failed for {Count} batches", failedBatchIds.Count);
            // The update filters only by Id, so it sets every listed batch to Failed whatever
            // status it has when the statement runs.
            await context.BatchTransfers
                .Where(batch => failedBatchIds.Contains(batch.Id))
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(batch => batch.TransferStatus, batch => BatchTransferStatus.Failed),
                    cancellationToken);
        }
    }
}
