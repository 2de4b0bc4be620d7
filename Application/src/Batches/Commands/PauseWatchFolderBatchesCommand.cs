/*
 * Pauses the current user's in-progress batches that come from watch folders: either the listed
 * folders, or any folder when the list is empty. It reads the matching batch ids once, sets those
 * batches to Paused, has the transfer tracker stop them, and flushes the part manager and transfer
 * state buffers. Only then does it set the batches' in-progress items to Paused. That last step
 * comes after the flushes, the reverse of the pause-all and single-batch handlers, which pause
 * items before stopping work.
 */
using Application.Common.Interfaces;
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
/// Pause active batches related to specified watch folders
/// </summary>
public record PauseWatchFolderBatchesCommand : IRequest
{
    /// <summary>
    /// An empty list means every watch folder, not none.
    /// </summary>
    public List<long> WatchFolderIds { get; init; } = [];
}

public class PauseWatchFolderBatchesCommandHandler(
    IApplicationDbContext context,
    ICurrentUser currentUser,
    ITransferTracker transferTracker,
    ITransferPartManager partManager,
    ISaveTransferStateBuffer transferStateBuffer,
    ILogger<PauseWatchFolderBatchesCommandHandler> logger) : IRequestHandler<PauseWatchFolderBatchesCommand>
{

    private readonly IApplicationDbContext context = context;
    private readonly ICurrentUser currentUser = currentUser;
    private readonly ITransferTracker transferTracker = transferTracker;
    private readonly ITransferPartManager partManager = partManager;
    private readonly ISaveTransferStateBuffer transferStateBuffer = transferStateBuffer;
    private readonly ILogger<PauseWatchFolderBatchesCommandHandler> logger = logger;

    public async Task Handle(PauseWatchFolderBatchesCommand request, CancellationToken cancellationToken)
    {
        long? userId = currentUser.GetUserId();

        // Query active batches and pause those that belong to the specified watch folders
        System.Linq.IQueryable<BatchTransfer> batchesQuery = context.BatchTransfers
            .AsNoTracking()
            .Where(b => b.CreatedById == userId && b.TransferStatus == BatchTransferStatus.InProgress);

        // Example: WatchFolderIds [3, 7] keeps only batches whose WatchFolderId is 3 or 7. An
        // empty list keeps every batch with any WatchFolderId. Batches without a watch folder are
        // never chosen.
        if (request.WatchFolderIds.Count > 0)
        {
            batchesQuery = batchesQuery.Where(b => b.WatchFolderId != null
                && request.WatchFolderIds.Contains(b.WatchFolderId.Value));
        }
        else
        {
            // No specific watch folders: pause active batches from any watch folder
            batchesQuery = batchesQuery.Where(b => b.WatchFolderId != null);
        }

        // The id set fixed here drives every later update, so batches that become active
        // afterwards are not paused.
        System.Collections.Generic.HashSet<long> batchIdsToPause = await batchesQuery
            .Select(b => b.Id)
            .ToHashSetAsync(cancellationToken);

        if (batchIdsToPause.Count > 0)
        {
            logger.LogInformation("Pausing {Count} active batches for user {UserId}", batchIdsToPause.Count, userId);
        }

        int pausedBatches = await context.BatchTransfers
            .Where(b => b.CreatedById == userId && batchIdsToPause.Contains(b.Id))
            .ExecuteUpdateAsync(b => b.SetProperty(bt => bt.TransferStatus, BatchTransferStatus.Paused),
                cancellationToken);

        if (pausedBatches > 0)
        {
            logger.LogInformation("Paused {Count} batches for user {UserId}", pausedBatches, userId);
        }

        // Cancel in-flight operations for each paused batch before flushing pending writes.
        await transferTracker.PauseBatchesAsync(batchIdsToPause.ToList(), cancellationToken);

        // Ensure all pending database updates are flushed BEFORE updating batch item statuses.
        await partManager.FlushBufferAsync(cancellationToken);

        // This runs before the item update below, so items are marked Paused only after the
        // buffered transfer state has been written.
        await transferStateBuffer.SaveTransfersAsync(cancellationToken);

        // With no matching batches the id set is empty, this update matches no rows, and nothing
        // is logged.
        int pausedTransfers = await context.BatchItems
            .Where(item => item.CreatedById == userId
                && batchIdsToPause.Contains(item.BatchId)
                && item.TransferStatus == TransferStatus.InProgress)
            .ExecuteUpdateAsync(item
                => item.SetProperty(bi => bi.TransferStatus, TransferStatus.Paused), cancellationToken);

        if (pausedTransfers > 0)
        {
            logger.LogInformation("Paused {Count} transfers for user {UserId}", pausedTransfers, userId);
        }
    }
}
