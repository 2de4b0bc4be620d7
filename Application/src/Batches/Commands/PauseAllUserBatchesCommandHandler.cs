/*
 * Pauses every in-progress batch the current user created that is not tied to a watch folder,
 * together with those batches' in-progress items. It first reads the matching batch ids, then sets
 * items and batches to Paused with set-based database updates, then tells the transfer tracker to
 * stop those batches, and finally flushes the part manager's buffer and the transfer state buffer.
 * The id set read at the start is the only state passed between the steps, so batches that become
 * active after that read keep running.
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
/// Pause all user batches command handler
/// </summary>
public class PauseAllUserBatchesCommandHandler(
    IApplicationDbContext context,
    ICurrentUser currentUser,
    ITransferTracker transferTracker,
    ITransferPartManager partManager,
    ISaveTransferStateBuffer transferStateBuffer,
    ILogger<PauseAllUserBatchesCommandHandler> logger) : IRequestHandler<PauseAllUserBatchesCommand>
{

    private readonly IApplicationDbContext context = context;
    private readonly ICurrentUser currentUser = currentUser;
    private readonly ITransferTracker transferTracker = transferTracker;
    private readonly ITransferPartManager partManager = partManager;
    private readonly ILogger<PauseAllUserBatchesCommandHandler> logger = logger;

    public async Task Handle(PauseAllUserBatchesCommand request, CancellationToken cancellationToken)
    {
        long? userId = currentUser.GetUserId();

        // AsNoTracking fits because only ids are read. Batches with a WatchFolderId are excluded
        // here and handled by the watch-folder pause command.
        System.Collections.Generic.HashSet<long> batchIdsToPause = await context.BatchTransfers
            .AsNoTracking()
            .Where(b => b.CreatedById == userId
                && b.TransferStatus == BatchTransferStatus.InProgress
                && b.WatchFolderId == null)
            .Select(b => b.Id)
            .ToHashSetAsync(cancellationToken);

        if (batchIdsToPause.Count > 0)
        {
            logger.LogInformation("Pausing {Count} active batches for user {UserId}", batchIdsToPause.Count, userId);
        }

        // ExecuteUpdateAsync writes straight to the database without SaveChanges. With an empty id
        // set it matches no rows and returns 0. In this handler, items are paused before their
        // batches.
        int pausedTransfers = await context.BatchItems
            .Where(item => item.CreatedById == userId
                && batchIdsToPause.Contains(item.BatchId)
                && item.TransferStatus == TransferStatus.InProgress)
            .ExecuteUpdateAsync(item =>
                item.SetProperty(bi => bi.TransferStatus, TransferStatus.Paused),
                cancellationToken);

        int pausedBatches = await context.BatchTransfers
            .Where(b => b.CreatedById == userId && batchIdsToPause.Contains(b.Id))
            .ExecuteUpdateAsync(b =>
                b.SetProperty(bt => bt.TransferStatus, BatchTransferStatus.Paused),
                cancellationToken);

        if (pausedBatches > 0)
        {
            logger.LogInformation("Paused {Count} batches for user {UserId}", pausedBatches, userId);
        }

        if (pausedTransfers > 0)
        {
            logger.LogInformation("Paused {Count} transfers for user {UserId}", pausedTransfers, userId);
        }

        // This call runs even when no batch matched, in which case the tracker receives an empty
        // list.
        await transferTracker.PauseBatchesAsync(batchIdsToPause.ToList(), cancellationToken);

        // Ensure all pending database updates are flushed
        await partManager.FlushBufferAsync(cancellationToken);

        // Transfers stopped by the pause leave their final state buffered; it is written now, so a
        // resume that follows finds it saved and isn't overwritten by it.
        await transferStateBuffer.SaveTransfersAsync(cancellationToken);
    }
}
