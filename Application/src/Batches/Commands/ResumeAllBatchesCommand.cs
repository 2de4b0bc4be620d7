/*
 * Resumes every paused batch of the current user. It collects their ids, loads those batches
 * untracked and hands each one to the transfer tracker. It then uses direct database updates to
 * set the batches to InProgress and their paused, in-progress or failed items to Queued, and logs
 * the counts. The tracker is called before the database status changes, so each batch object it
 * receives still carries the Paused status read earlier.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Domain.Enums;

namespace Application.Batches.Commands;

public record ResumeAllBatchesCommand : IRequest;

public class ResumeAllBatchesCommandHandler : IRequestHandler<ResumeAllBatchesCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _currentUser;
    private readonly ITransferTracker _transferTracker;
    private readonly ILogger<ResumeAllBatchesCommandHandler> _logger;

    public ResumeAllBatchesCommandHandler(
        IApplicationDbContext context,
        ICurrentUser currentUser,
        ITransferTracker transferTracker,
        ILogger<ResumeAllBatchesCommandHandler> logger)
    {
        _context = context;
        _currentUser = currentUser;
        _transferTracker = transferTracker;
        _logger = logger;
    }

    public async Task Handle(ResumeAllBatchesCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUser.GetUserId();

        // Find paused batches
        var batchIdsToResume = await _context.BatchTransfers
            .Where(b => b.CreatedById == userId && b.TransferStatus == BatchTransferStatus.Paused)
            .Select(b => b.Id)
            .ToHashSetAsync(cancellationToken);

        if (batchIdsToResume.Count > 0)
        {
             _logger.LogInformation("Resuming {Count} paused batches for user {UserId}", batchIdsToResume.Count, userId);
        }

        // Load batches fully to call ResumeBatch logic
        var pausedBatches = await _context.BatchTransfers
            .AsNoTracking()
            .Where(batch => batchIdsToResume.Contains(batch.Id))
            .ToListAsync(cancellationToken);

        // Batches are loaded by id alone, since the user filter was already applied when the ids
        // were read; an empty id set loads nothing, so the tracker gets no calls and both updates
        // affect no rows.
        foreach (var batch in pausedBatches)
        {
            _transferTracker.ResumeBatch(batch);
        }

        // Bulk Update BatchTransfers to Active
        var resumedBatchCount = await _context.BatchTransfers
            .Where(b => b.CreatedById == userId && batchIdsToResume.Contains(b.Id))
            .ExecuteUpdateAsync(b => b
                .SetProperty(bt => bt.TransferStatus, BatchTransferStatus.InProgress), 
            cancellationToken);

        // Bulk Update BatchItems to Pending (Worker will pick them up)
        // This handles items that were:
        // 1. PAUSED (paused together with their batch)
        // 2. IN_PROGRESS (recovered from crash/pause where status wasn't saved)
        // 3. FAILED (retry)
        // We explicitly CHECK that we only resume items belonging to the batches we just started.
        var resumedTransfers = await _context.BatchItems
            .Where(item => item.CreatedById == userId && 
                           batchIdsToResume.Contains(item.BatchId) && 
                           (item.TransferStatus == TransferStatus.Paused || 
                            item.TransferStatus == TransferStatus.InProgress || 
                            item.TransferStatus == TransferStatus.Failed))
            .ExecuteUpdateAsync(item => item
                .SetProperty(bi => bi.TransferStatus, TransferStatus.Queued), 
            cancellationToken);
            
        // Items end up Queued, and Failed items in these batches are retried as well; items in any
        // other status, and all items of batches that were not Paused at the read, keep their
        // status. Both counts are affected rows returned by ExecuteUpdateAsync.
        if (resumedBatchCount > 0)
        {
            _logger.LogInformation("Resumed {Count} batches for user {UserId}", resumedBatchCount, userId);
        }
         if (resumedTransfers > 0)
        {
            _logger.LogInformation("Resumed {Count} transfers for user {UserId}", resumedTransfers, userId);
        }
    }
}
