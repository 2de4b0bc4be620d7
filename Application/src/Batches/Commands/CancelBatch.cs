/*
 * Cancels one batch owned by the current user and records whether its transferred files should be
 * deleted. The batch row is changed through the tracked entity and saved, then its items are
 * bulk-updated. Finally the transfer tracker entries are cancelled and the part manager buffer is
 * flushed.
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

public record CancelBatchCommand(long BatchId, bool DeleteTransferredFiles) : IRequest;

public class CancelBatchCommandHandler(
    IApplicationDbContext context,
    ICurrentUser currentUser,
    ITransferTracker transferTracker,
    ITransferPartManager partManager,
    ILogger<CancelBatchCommandHandler> logger) : IRequestHandler<CancelBatchCommand>
{
    public async Task Handle(CancelBatchCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUser.GetUserId();

        // Filtering on CreatedById as well means another user's batch id is handled exactly like a
        // missing one: a warning and an early return.
        var batch = await context.BatchTransfers
            .FirstOrDefaultAsync(b => b.Id == request.BatchId && b.CreatedById == userId, cancellationToken);

        if (batch == null)
        {
            logger.LogWarning("Batch {BatchId} not found for user {UserId}", request.BatchId, userId);
            return;
        }

        logger.LogInformation("Cancelling batch {BatchId} for user {UserId}", request.BatchId, userId);

        // Mark batch as cancelled
        batch.TransferStatus = BatchTransferStatus.Canceled;
        // No status check precedes these assignments, so a batch that already completed or failed
        // is also set to Canceled with cleanup pending.
        batch.CleanupStatus = BatchCleanupStatus.Pending;
        batch.DeleteFilesOnCancel = request.DeleteTransferredFiles;

        // Saving here persists the tracked changes; the ExecuteUpdateAsync below goes straight to
        // the database and does not pass through SaveChangesAsync.
        await context.SaveChangesAsync(cancellationToken);

        // Bulk update all batch items to cancelled status
        await context.BatchItems
            .Where(item => item.BatchId == request.BatchId)
            .ExecuteUpdateAsync(calls =>
                calls.SetProperty(item => item.TransferStatus, TransferStatus.Canceled),
                cancellationToken);

        // Cancel transfer tracker entries
        await transferTracker.CancelBatchAsync(request.BatchId, cancellationToken);

        // Flush any pending buffered updates
        await partManager.FlushBufferAsync(cancellationToken);
    }
}
