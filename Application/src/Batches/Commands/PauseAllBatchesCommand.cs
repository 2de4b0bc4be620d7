/*
 * Pauses every in-progress batch of the current user. It reads the ids of those batches once, then
 * uses two direct database updates to mark their in-progress items and then the batches themselves
 * as Paused, and logs the counts. After that it tells the transfer tracker, the part manager and
 * the state buffer to stop and persist, in that order. The database updates finish before any
 * in-memory transfer is stopped, and the tracker, flush and save calls run even when no batch
 * matched.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Application.Workers;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Domain.Enums;

namespace Application.Batches.Commands;

public record PauseAllBatchesCommand : IRequest;

public class PauseAllBatchesCommandHandler : IRequestHandler<PauseAllBatchesCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _currentUser;
    private readonly ITransferTracker _transferTracker;
    private readonly ITransferPartManager _partManager;
    private readonly ISaveTransferStateBuffer _transferStateBuffer;
    private readonly ILogger<PauseAllBatchesCommandHandler> _logger;

    public PauseAllBatchesCommandHandler(
        IApplicationDbContext context,
        ICurrentUser currentUser,
        ITransferTracker transferTracker,
        ITransferPartManager partManager,
        ISaveTransferStateBuffer transferStateBuffer,
        ILogger<PauseAllBatchesCommandHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _transferTracker = transferTracker;
        _partManager = partManager;
        _transferStateBuffer = transferStateBuffer;
        _logger = logger;
    }

    public async Task Handle(PauseAllBatchesCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();

        // Find active batches
        var batchIdsToPause = await _context.BatchTransfers
            .AsNoTracking()
            .Where(b => b.CreatedById == userId && b.TransferStatus == BatchTransferStatus.InProgress)
            .Select(b => b.Id)
            .ToHashSetAsync(cancellationToken);

        // The ids are read into a hash set once and reused by both updates, where Contains becomes
        // an IN list; with an empty set both updates match no rows and return 0, and these log
        // lines are skipped.
        if (batchIdsToPause.Count > 0)
        {
             _logger.LogInformation("Pausing {Count} active batches for user {UserId}", batchIdsToPause.Count, userId);
        }

        // Bulk Update BatchItems to Paused (so they are paused not failed)
        var pausedTransfers = await _context.BatchItems
            .Where(item => item.CreatedById == userId && 
                           batchIdsToPause.Contains(item.BatchId) && 
                           item.TransferStatus == TransferStatus.InProgress)
            .ExecuteUpdateAsync(item => item
                .SetProperty(bi => bi.TransferStatus, TransferStatus.Paused), 
            cancellationToken);

        // Bulk Update BatchTransfers to Paused
        var pausedBatches = await _context.BatchTransfers
            .Where(b => b.CreatedById == userId && batchIdsToPause.Contains(b.Id))
            .ExecuteUpdateAsync(b => b
                .SetProperty(bt => bt.TransferStatus, BatchTransferStatus.Paused), 
            cancellationToken);
            
        // ExecuteUpdateAsync runs each UPDATE at once, without loading entities or going through
        // SaveChanges, and returns the affected row count used here; the batch update filters by
        // id and user but not by status, so a batch whose status changed since the read is still
        // set to Paused.
        if (pausedBatches > 0)
        {
            _logger.LogInformation("Paused {Count} batches for user {UserId}", pausedBatches, userId);
        }
        if (pausedTransfers > 0)
        {
            _logger.LogInformation("Paused {Count} transfers for user {UserId}", pausedTransfers, userId);
        }

        // Notify trackers
        await _transferTracker.PauseAllBatchesAsync(cancellationToken);

        // Drain the buffer
        await _partManager.FlushBufferAsync(cancellationToken);

        // Transfers stopped by the pause leave their final state buffered; it is written now, so a
        // resume that follows finds it saved and isn't overwritten by it.
        await _transferStateBuffer.SaveTransfersAsync(cancellationToken);
    }
}
