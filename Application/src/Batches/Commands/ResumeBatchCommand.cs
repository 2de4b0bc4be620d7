/*
 * Resumes one batch owned by the current user. It flips the batch to in progress and requeues its
 * stopped items with bulk updates. It then brings the loaded entity in line, detaches it and hands
 * it to the tracker.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

public record ResumeBatchCommand(long BatchId) : IRequest;

public class ResumeBatchCommandHandler(
    IApplicationDbContext context,
    ICurrentUser currentUser,
    ITransferTracker transferTracker,
    ILogger<ResumeBatchCommandHandler> logger) : IRequestHandler<ResumeBatchCommand>
{
    public async Task Handle(ResumeBatchCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUser.GetUserId();

        // Filtering by owner means another user's batch id is treated like a missing one.
        var batch = await context.BatchTransfers
            .FirstOrDefaultAsync(b => b.Id == request.BatchId && b.CreatedById == userId, cancellationToken);

        if (batch is null)
        {
            logger.LogWarning("Batch {BatchId} not found for user {UserId}", request.BatchId, userId);
            return;
        }

        logger.LogInformation("Resuming batch {BatchId} for user {UserId}", request.BatchId, userId);

        await context.BatchTransfers
            .Where(b => b.Id == request.BatchId && b.CreatedById == userId)
            .ExecuteUpdateAsync(b => b
                .SetProperty(bt => bt.TransferStatus, BatchTransferStatus.InProgress)
                .SetProperty(bt => bt.PauseSource, (BatchPauseSource?)null)
                .SetProperty(bt => bt.HasAvailableDiskSpace, true),
                cancellationToken);

        // Canceled, failed and paused items return to the queue; items in any other state are left
        // as they are.
        await context.BatchItems
            .Where(item => item.BatchId == request.BatchId &&
                           item.CreatedById == userId &&
                           (item.TransferStatus == TransferStatus.Canceled ||
                            item.TransferStatus == TransferStatus.Failed ||
                            item.TransferStatus == TransferStatus.Paused))
            .ExecuteUpdateAsync(item => item.SetProperty(bi => bi.TransferStatus, TransferStatus.Queued),
                cancellationToken);

        // The entity was loaded before the bulk updates and still holds the old values; setting
        // them here gives the tracker the resumed state.
        batch.TransferStatus = BatchTransferStatus.InProgress;
        batch.PauseSource = null;
        batch.HasAvailableDiskSpace = true;
        await context.SaveChangesAsync(cancellationToken);
        // Detaching the batch stops later SaveChanges calls on this context from tracking the
        // object passed to the tracker.
        context.UntrackEntities([batch]);

        transferTracker.ResumeBatch(batch);
    }
}
