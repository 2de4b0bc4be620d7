/*
 * Pauses one batch of the current user and stops its running work. Under a process-wide lock it
 * loads the batch and returns early if the batch is missing or already Paused. Otherwise it marks
 * the batch and its in-progress items Paused and records why. Only after the lock is released does
 * it cancel in-flight work through the transfer tracker, flush the part and state buffers, and
 * publish a BatchPaused event built from the loaded batch. Unlike the pause-all command, it does
 * not skip batches that belong to a watch folder.
 */
using Application.Common.Interfaces;
using Application.Events.Batches;
using Application.Services;
using Application.Users;
using Application.Workers;

using Domain.Entities;
using Domain.Enums;

using MediatR;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

/// <summary>
/// Pause batch command
/// </summary>
public record PauseBatchCommand(
    long BatchId,
    BatchPauseSource PauseSource = BatchPauseSource.UserInitiated) : IRequest;

public class PauseBatchCommandHandler(
    IApplicationDbContext context,
    ICurrentUser currentUser,
    ITransferTracker transferTracker,
    ITransferPartManager partManager,
    ISaveTransferStateBuffer transferStateBuffer,
    IPublisher publisher,
    ILogger<PauseBatchCommandHandler> logger) : IRequestHandler<PauseBatchCommand>
{
    // Ensures only one pause command executes at a time.
    // Prevents race condition overwriting PauseSource.
    private static readonly SemaphoreSlim _semaphore = new(1, 1);

    public async Task Handle(PauseBatchCommand request, CancellationToken cancellationToken)
    {
        long? userId = currentUser.GetUserId();

        // The semaphore is static, so every handler instance in the process waits here. The wait
        // honours cancellation, and if it is cancelled the try block is never entered, so nothing
        // is released.
        await _semaphore.WaitAsync(cancellationToken);
        BatchTransfer? batch;
        try
        {
            batch = await context.BatchTransfers
                .FirstOrDefaultAsync(b => b.Id == request.BatchId && b.CreatedById == userId,
                    cancellationToken);

            if (batch is null)
            {
                logger.LogWarning("Batch {BatchId} not found for user {UserId}", request.BatchId, userId);
                return;
            }

            // An already paused batch is left as it is and keeps its earlier PauseSource. The
            // tracker, the buffer flushes and the event are all skipped.
            if (batch.TransferStatus == BatchTransferStatus.Paused)
            {
                return;
            }

            logger.LogInformation("Pausing batch {BatchId} for user {UserId}", request.BatchId, userId);

            batch.TransferStatus = BatchTransferStatus.Paused;
            batch.PauseSource = request.PauseSource;

            // Example: an upload paused for InsufficientStorage only gets its status and source
            // changed, while a download also gets HasAvailableDiskSpace set to false.
            if (request.PauseSource == BatchPauseSource.InsufficientStorage)
            {
                logger.LogInformation("Batch {BatchId} paused due to insufficient storage", request.BatchId);

                // Only set HasAvailableDiskSpace = false for Downloads
                if (batch.Direction == TransferDirection.Download)
                {
                    batch.HasAvailableDiskSpace = false;
                }
            }

            // This update runs in the database at once, before SaveChangesAsync writes the tracked
            // batch changes, so the two are not saved together.
            int pausedTransfers = await context.BatchItems
                .Where(item => item.BatchId == request.BatchId
                    && item.CreatedById == userId
                    && item.TransferStatus == TransferStatus.InProgress)
                .ExecuteUpdateAsync(item =>
                    item.SetProperty(bi => bi.TransferStatus, TransferStatus.Paused),
                    cancellationToken);

            await context.SaveChangesAsync(cancellationToken);

            if (pausedTransfers > 0)
            {
                logger.LogInformation("Paused {Count} transfers in batch {BatchId} for user {UserId}",
                    pausedTransfers, request.BatchId, userId);
            }
        }
        finally
        {
            _semaphore.Release();
        }

        // Immediately cancel in-flight operations of the batch
        await transferTracker.PauseBatchAsync(request.BatchId, cancellationToken);

        await partManager.FlushBufferAsync(cancellationToken);

        // Transfers stopped by the pause leave their final state buffered; it is written now, so a
        // resume that follows finds it saved and isn't overwritten by it.
        await transferStateBuffer.SaveTransfersAsync(cancellationToken);

        // batch is non-null here because the null case returned inside the try block.
        await publisher.Publish(new Application.Events.Batches.BatchPaused
        {
            BatchId = request.BatchId,
            CiSpaceId = batch.CiSpaceId,
            BatchName = batch.Name,
            Direction = batch.Direction,
            PauseSource = request.PauseSource,
            IsCatalog = batch.IsCatalog
        }, cancellationToken);
    }
}
