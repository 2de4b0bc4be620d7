/*
 * Advances the current user's batch transfers through their preparation states with two set-based
 * database updates, first marking Pending batches as Preparing once any asset item is preparing,
 * then marking batches Ready once their recorded item counts match and every asset and folder item
 * has finished. Each step runs as a single bulk update without loading entities and logs only when
 * rows changed.
 */
using Application.Common.Interfaces;
using Application.Users;
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public partial class BatchStatusService
{
    public async Task TransitionBatchesAsync(CancellationToken cancellationToken)
    {
        // ExecuteUpdateAsync returns the number of affected rows, which is used below only for
        // logging.
        var preparingCount = await context.BatchTransfers
            .Where(batch => batch.CreatedById == user.GetUserId())
            .Where(batch => batch.PrepareStatus == PrepareStatus.Pending)
            .Where(batch => context.BatchItems
                .Where(item => item.Type == BatchItemType.Asset)
                .Where(item => item.BatchId == batch.Id)
                .Any(item => item.PrepareStatus == PrepareStatus.Preparing))
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(batch => batch.PrepareStatus, PrepareStatus.Preparing),
                cancellationToken);
        if (preparingCount > 0)
        {
            logger.LogInformation("🛠️ Batch Transition: PrepareStatus Pending -> Preparing for {Count} batches",
                preparingCount);
        }

        // The comparison uses enum order, so any status at or below Preparing qualifies. Example:
        // a batch with FileCount 3 and FolderCount 1 becomes Ready only when three asset items are
        // Ready and its one folder is Ready or failed; with only two assets recorded, 3 ≠ 2 and it
        // waits.
        var readyCount = await context.BatchTransfers
            .Where(batch => batch.CreatedById == user.GetUserId())
            .Where(batch => batch.PrepareStatus <= PrepareStatus.Preparing)
            .Where(batch => context.BatchItems
                .Where(item => item.Type == BatchItemType.Asset)
                .Where(item => item.BatchId == batch.Id)
                .Count() > 0)
            .Where(batch => batch.FileCount == context.BatchItems
                .Where(item => item.Type == BatchItemType.Asset)
                .Where(item => item.BatchId == batch.Id)
                .Count())
            .Where(batch => batch.FolderCount == context.BatchItems
                .Where(item => item.Type == BatchItemType.Folder)
                .Where(item => item.BatchId == batch.Id)
                .Count())
            .Where(batch => context.BatchItems
                .Where(item => item.Type == BatchItemType.Asset)
                .Where(item => item.BatchId == batch.Id)
                .All(item => item.PrepareStatus == PrepareStatus.Ready))
            // An upload's counts grow while its folders are scanned, so every folder must be
            // scanned (or have failed) first.
            .Where(batch => context.BatchItems
                .Where(item => item.Type == BatchItemType.Folder)
                .Where(item => item.BatchId == batch.Id)
                .All(item => item.PrepareStatus == PrepareStatus.Ready || item.TransferStatus == TransferStatus.Failed))
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(batch => batch.PrepareStatus, PrepareStatus.Ready),
                cancellationToken);
        // As with the first step, the log line is skipped when nothing changed.
        if (readyCount > 0)
        {
            logger.LogInformation("🛠️ Batch Transition: PrepareStatus Preparing -> Ready for {Count} batches",
                readyCount);
        }
    }
}
