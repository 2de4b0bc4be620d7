/*
 * Reads the matching batch ids once into a set, then uses that fixed set for every later step. The
 * batches are bulk-marked canceled in the database and then cancelled in the transfer tracker. The
 * part manager and transfer state buffers are flushed next, and only then are the batches'
 * unverified items bulk-marked canceled. Each step logs only when it touched something. An empty
 * set makes the updates affect no rows and hands the tracker an empty list.
 */
using Application.Common.Interfaces;
using Application.Helpers;
using Application.Services;
using Application.Users;
using Application.Workers;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Batches.Commands;

/// <summary>
/// Cancels every unverified batch the current user created for the listed watch folders, then the
/// items in those batches. The command stands in CancelWatchFolderBatchesCommand.cs.
/// </summary>
public class CancelWatchFolderBatchesCommandHandler : IRequestHandler<CancelWatchFolderBatchesCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _currentUser;
    private readonly ITransferTracker _transferTracker;
    private readonly ITransferPartManager _partManager;
    private readonly ISaveTransferStateBuffer _transferStateBuffer;
    private readonly ILogger<CancelWatchFolderBatchesCommandHandler> _logger;

    public CancelWatchFolderBatchesCommandHandler(
        IApplicationDbContext context,
        ICurrentUser currentUser,
        ITransferTracker transferTracker,
        ITransferPartManager partManager,
        ISaveTransferStateBuffer transferStateBuffer,
        ILogger<CancelWatchFolderBatchesCommandHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _transferTracker = transferTracker;
        _partManager = partManager;
        _transferStateBuffer = transferStateBuffer;
        _logger = logger;
    }

    public async Task Handle(CancelWatchFolderBatchesCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();
        // A batch with no watch folder is compared as 0, so it matches only when 0 is among the
        // requested ids. Only ids are read, so tracking is turned off.
        var batchesQuery = _context.BatchTransfers
            .AsNoTracking()
            .Where(b =>
                request.WatchFolderIds.Contains(b.WatchFolderId ?? 0)
                && b.CreatedById == userId
                && b.VerificationStatus != VerificationStatus.Verified);
        // Materialising the ids means the batch update, the tracker call and the item update all
        // filter on the same fixed set, rather than re-running the query after statuses change.
        var batchIdsToCancel = await batchesQuery.Select(b => b.Id).ToHashSetAsync(cancellationToken);

        if (batchIdsToCancel.Count > 0)
        {
            _logger.LogInformation(
                "Canceling {Count} active batches for user {UserId}",
                batchIdsToCancel.Count,
                userId);
        }

        // ExecuteUpdateAsync writes straight to the database without loading entities, and the
        // owner check is applied again. The returned count can differ from the id count if rows
        // change in between.
        var batchesUpdatedCount = await _context.BatchTransfers
            .Where(b => b.CreatedById == userId && batchIdsToCancel.Contains(b.Id))
            .ExecuteUpdateAsync(b => b.SetProperty(bt => bt.TransferStatus, BatchTransferStatus.Canceled), cancellationToken);

        if (batchesUpdatedCount > 0)
        {
            _logger.LogInformation(
                "Canceled {Count} batches for user {UserId}",
                batchesUpdatedCount,
                userId);
        }

        await _transferTracker.CancelBatchesAsync(batchIdsToCancel.ToList(), cancellationToken);

        // Both flushes finish before the item update below, so the bulk cancel is the last change
        // this handler makes to item status.
        await _partManager.FlushBufferAsync(cancellationToken);
        await _transferStateBuffer.SaveTransfersAsync(cancellationToken);

        // Verified items keep their status. There is no user filter here because the batch ids
        // were already limited to the current user.
        var itemsUpdatedCount = await _context.BatchItems
            .Where(item => batchIdsToCancel.Contains(item.BatchId) && item.VerificationStatus != VerificationStatus.Verified)
            .ExecuteUpdateAsync(item => item.SetProperty(bi => bi.TransferStatus, TransferStatus.Canceled), cancellationToken);

        if (itemsUpdatedCount > 0)
        {
            _logger.LogInformation(
                "Canceled {Count} transfers for user {UserId}",
                itemsUpdatedCount,
                userId);
        }
    }
}
