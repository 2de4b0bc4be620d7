/*
 * Recomputes progress counters for the current user's unfinished, non-canceled batch transfers by
 * summing their asset items in the database, then writes the counters back. The batch query, the
 * item statistics and their join are composed into one query that runs only at ToListAsync. Each
 * loaded batch gets its counters and speed updated in memory, the speed is copied onto the
 * tracker's running batch if one exists, and only the listed columns are saved in one bulk update.
 */
using Application.Common.Interfaces;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class BatchStatsService : IBatchStatsService
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _user;
    private readonly ILogger<BatchStatsService> _logger;
    private readonly ITransferTracker _tracker;

    public BatchStatsService(IApplicationDbContext context, ICurrentUser user, ILogger<BatchStatsService> logger, ITransferTracker tracker)
    {
        _context = context;
        _user = user;
        _logger = logger;
        _tracker = tracker;
    }

    public async Task CalculateBatchStatsAsync(CancellationToken cancellationToken)
    {
        // Caps the work per call; ordering by CreatedOn means the oldest unfinished batches are
        // handled first and the rest wait for later calls.
        var batchesToUpdateLimit = 1000;

        var unfinishedBatches = _context.BatchTransfers
            .AsNoTracking()
            .Where(b => b.CreatedById == _user.GetUserId())
            .Where(b => b.TransferStatus != BatchTransferStatus.Canceled)
            .Where(b => b.TransferStatus == BatchTransferStatus.InProgress || b.FileCount != b.TransferredCount + b.FailedCount || b.FileCount != b.VerifiedCount + b.VerificationFailedCount + b.FailedCount)
            .OrderBy(b => b.CreatedOn)
            .Take(batchesToUpdateLimit)
            .Select(b => new { b.Id, Batch = b });

        // Still an unexecuted query, so it becomes a subquery inside the item statistics rather
        // than a loaded list of ids.
        var unfinishedBatchIds = unfinishedBatches.Select(x => x.Id);

        var stats = _context.BatchItems
            .AsNoTracking()
            .Where(i => unfinishedBatchIds.Contains(i.BatchId))
            .GroupBy(i => i.BatchId)
            .Select(g => new
            {
                BatchId = g.Key,
                TransferredSize = g.Where(i => i.Type == BatchItemType.Asset).Sum(i => i.TransferredSize),
                InFlightTransferredSize = g.Where(i => i.Type == BatchItemType.Asset).Sum(i => i.InFlightTransferredSize),
                TransferredCount = g.Where(i => i.Type == BatchItemType.Asset).Sum(i => i.TransferStatus == TransferStatus.Completed ? 1L : 0L),
                FailedCount = g.Where(i => i.Type == BatchItemType.Asset).Sum(i => i.TransferStatus == TransferStatus.Failed ? 1L : 0L),
                VerifiedCount = g.Where(i => i.Type == BatchItemType.Asset).Sum(i => i.VerificationStatus == VerificationStatus.Verified ? 1L : 0L),
                VerificationFailedCount = g.Where(i => i.Type == BatchItemType.Asset).Sum(i => i.TransferStatus == TransferStatus.Completed && i.VerificationStatus == VerificationStatus.Failed ? 1L : 0L)
            });

        // Inner join, so a batch with no items has no statistics group and is not updated.
        var batches = await unfinishedBatches
            .Join(stats,
                  b => b.Id,
                  a => a.BatchId,
                  (b, a) => new
                  {
                      b.Batch,
                      a.TransferredSize,
                      a.InFlightTransferredSize,
                      a.TransferredCount,
                      a.FailedCount,
                      a.VerifiedCount,
                      a.VerificationFailedCount,
                  })
            .ToListAsync(cancellationToken);

        if (batches.Count == 0)
            return;

        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Calculating stats for {Count} batches", batches.Count);
        }

        // One timestamp is shared by every batch's speed calculation in this pass.
        var now = DateTime.UtcNow;
        foreach (var b in batches)
        {
            b.Batch.TransferredSize = b.TransferredSize;
            b.Batch.InFlightTransferredSize = b.InFlightTransferredSize;
            b.Batch.TransferredCount = b.TransferredCount;
            b.Batch.FailedCount = b.FailedCount;
            b.Batch.VerifiedCount = b.VerifiedCount;
            b.Batch.VerificationFailedCount = b.VerificationFailedCount;
            b.Batch.UpdateSpeed(b.InFlightTransferredSize, now, 3d);
            // The running batch that the tracker holds is where GetBatchTransferByIdQuery reads the speed.
            if (_tracker.GetRunningBatch(b.Batch.Id) is { } runningBatch)
                runningBatch.Speed = b.Batch.Speed;
        }

        // The batches were loaded with AsNoTracking, so SaveChanges would not see these changes;
        // the bulk update writes just the named properties and leaves all other columns untouched.
        await _context.BulkUpdateEntitiesAsync(
            batches
                .Select(b => b.Batch)
                .ToList(),
            new BulkConfig
            {
                PropertiesToInclude = new List<string>
                {
                    nameof(BatchTransfer.TransferredSize),
                    nameof(BatchTransfer.InFlightTransferredSize),
                    nameof(BatchTransfer.TransferredCount),
                    nameof(BatchTransfer.FailedCount),
                    nameof(BatchTransfer.VerifiedCount),
                    nameof(BatchTransfer.VerificationFailedCount),
                    nameof(BatchTransfer.Speed),
                    nameof(BatchTransfer.LastSpeedBytes),
                    nameof(BatchTransfer.LastSpeedSampledOn),
                    nameof(BatchTransfer.LastProgressOn),
                },
            },
            cancellationToken: cancellationToken);

        return;
    }
}
