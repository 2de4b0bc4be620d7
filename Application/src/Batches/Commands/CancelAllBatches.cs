/*
 * Cancels every batch of the current user that is not already canceled, completed or failed. It
 * reads the matching ids once into a set, then bulk-updates first their items and then the batches
 * themselves in the database. Only after that does it cancel work in the transfer tracker and
 * flush the part manager's buffer.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Application.Workers;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

public record CancelAllBatchesCommand() : IRequest;

public class CancelAllBatchesCommandHandler(
    IApplicationDbContext context,
    ICurrentUser currentUser,
    ITransferTracker transferTracker,
    ITransferPartManager partManager,
    ILogger<CancelAllBatchesCommandHandler> logger) : IRequestHandler<CancelAllBatchesCommand>
{
    public async Task Handle(CancelAllBatchesCommand request, CancellationToken cancellationToken)
    {
        // The user id scopes both the id query and the batch update; the item update is scoped
        // only through the id set read from this user's batches.
        var userId = currentUser.GetUserId();

        // Get batch IDs that need cancelling
        var batchIdsToCancel = await context.BatchTransfers
            .AsNoTracking()
            .Where(b => b.CreatedById == userId
                && b.TransferStatus != BatchTransferStatus.Canceled
                && b.TransferStatus != BatchTransferStatus.Completed
                && b.TransferStatus != BatchTransferStatus.Failed)
            .Select(b => b.Id)
            .ToHashSetAsync(cancellationToken);

        // An empty set is not treated as an error: the bulk updates below then match no rows, yet
        // the tracker cancel and buffer flush still run.
        if (batchIdsToCancel.Count > 0)
        {
            logger.LogInformation("Cancelling {Count} active batches for user {UserId}",
                batchIdsToCancel.Count, userId);
        }

        // Bulk update all batch items to cancelled status
        await context.BatchItems
            .Where(bi => batchIdsToCancel.Contains(bi.BatchId))
            .ExecuteUpdateAsync(bi => bi
                .SetProperty(bt => bt.TransferStatus, TransferStatus.Canceled),
                cancellationToken);

        // Bulk update all batches to cancelled status
        var count = await context.BatchTransfers
            .Where(b => b.CreatedById == userId && batchIdsToCancel.Contains(b.Id))
            .ExecuteUpdateAsync(b => b
                .SetProperty(bt => bt.TransferStatus, BatchTransferStatus.Canceled)
                .SetProperty(bt => bt.CleanupStatus, BatchCleanupStatus.Pending),
                cancellationToken);

        // count is the number of batch rows the bulk update changed. It can be lower than the set
        // size logged above if rows were removed after the id read, since the update filters by id
        // and user without rechecking status.
        if (count > 0)
        {
            logger.LogInformation("Cancelled {Count} batches for user {UserId}", count, userId);
        }

        // Bulk cancel all batches in transfer tracker
        await transferTracker.CancelAllBatchesAsync(cancellationToken);

        // Flush any pending buffered updates
        await partManager.FlushBufferAsync(cancellationToken);
    }
}
