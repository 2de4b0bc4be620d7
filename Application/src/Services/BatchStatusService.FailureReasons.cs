/*
 * Recomputes and saves the failure reason code for each batch in a given list of ids. One read
 * query loads each batch together with counts of its asset items and its first asset item. A
 * per-batch switch then picks a reason, sometimes with one extra query. A bulk update at the end
 * writes only the reason column.
 */
using Application.Common.Interfaces;
using Domain.Entities;
using Domain.Enums;
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;

namespace Application.Services;

public partial class BatchStatusService
{
    /// <summary>
    /// Fills in the FailureReasonCode of batches whose verification failed.
    /// </summary>
    public async Task BackFillMissingStatusAndReason(List<long> batchIds, CancellationToken cancellationToken)
    {
        List<BatchTransfer> batches = [];
        
        // The batches are read untracked, so setting FailureReasonCode on them changes nothing in
        // the context; the bulk update at the end is what saves the values. Every batch whose id
        // is listed gets a reason, whatever its current status.
        var batchProjections = await context.BatchTransfers.AsNoTracking()
            .Where(batch => batchIds.Contains(batch.Id))
            .Select(batch => new
            {
                Batch = batch,
                FileCount = context.BatchItems
                    .Where(item => item.BatchId == batch.Id)
                    .Where(item => item.Type == BatchItemType.Asset)
                    .Count(),
                FailedCount = context.BatchItems
                    .Where(item => item.BatchId == batch.Id)
                    .Where(item => item.Type == BatchItemType.Asset)
                    .Where(item => item.TransferStatus == TransferStatus.Failed && !item.CanRetry)
                    .Count(),
                VerificationFailedCount = context.BatchItems
                    .Where(item => item.BatchId == batch.Id)
                    .Where(item => item.Type == BatchItemType.Asset)
                    .Where(item => item.TransferStatus == TransferStatus.Failed)
                    .Where(item => item.IsVerificationFailed)
                    .Count(),
                FirstItem = context.BatchItems
                    .First(item => item.BatchId == batch.Id && item.Type == BatchItemType.Asset)
            })
            .ToListAsync(cancellationToken);

        foreach (var item in batchProjections)
        {
            var batch = item.Batch;
            batches.Add(batch);
                
            // With exactly one asset file, its reason is copied as is. The first item is
            // filtered by type, so it is that file.
            switch (item.FileCount)
            {
                // A batch with no asset items has FileCount 0, so it takes the default branch and
                // FirstItem is never read.
                case 1:
                    batch.FailureReasonCode = item.FirstItem.FailureReasonCode;
                    break;
                default:
                {
                    // FailedCount counts only failures with CanRetry false. For example, 3 assets
                    // with exactly one such failure take that item's own reason.
                    if (item.FailedCount == 1)
                    {
                        var failureItem = await context.BatchItems.AsNoTracking()
                            .Where(item => item.BatchId == batch.Id)
                            .Where(item => item.Type == BatchItemType.Asset)
                            .Where(item => item.TransferStatus == TransferStatus.Failed && !item.CanRetry)
                            .FirstOrDefaultAsync(cancellationToken);
                        // The item is fetched again with the same filter; if it is no longer
                        // found, UnexpectedError is used.
                        batch.FailureReasonCode = failureItem?.FailureReasonCode ?? TransferReasonCode.UnexpectedError;
                    }
                    else if (item.VerificationFailedCount > 0)
                    {
                        // VerificationFailedCount ignores CanRetry, so one retryable item that
                        // failed verification is enough to pick this code.
                        batch.FailureReasonCode = TransferReasonCode.VerificationFailed;
                    }
                    else
                    {
                        batch.FailureReasonCode = TransferReasonCode.UnexpectedError;
                    }

                    break;
                }
            }
        }

        // Only the FailureReasonCode column is written, so the other fields of the loaded batches
        // do not overwrite the stored rows.
        await context.BulkUpdateEntitiesAsync(batches, new BulkConfig
        {
            PropertiesToInclude = ["FailureReasonCode"]
        }, cancellationToken: cancellationToken);
    }
}
