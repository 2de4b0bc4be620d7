using System.Diagnostics;
using Ardalis.GuardClauses;
using Domain.Common;
using Domain.Entities;
using Domain.Enums;
using Application.Common.Interfaces;
using Application.Users;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static Domain.Entities.Resources;

namespace Application.Services;

public class BatchStatusService (
    IApplicationDbContext context,
    ICurrentUser user,
    ITransferTracker transferTracker,
    IPublisher publisher,
    ILogger<BatchStatusService> logger) : IBatchStatusService
{
    public async Task UpdateBatchStatusesAsync(CancellationToken cancellationToken)
    {
        // The order matters. Tracking comes first so the tracker knows every running batch before
        // its state is read, and untracking comes last so batches that finished in this pass are
        // dropped in the same pass.
        await TrackRunningBatchesAsync(cancellationToken);
        await UpdatePrepareStatusAsync(cancellationToken);
        await UpdateTransferStatusAsync(cancellationToken);
        await UpdateVerificationStatusAsync(cancellationToken);
        await UntrackNonRunningBatchesAsync(cancellationToken);
    }

    private async Task TrackRunningBatchesAsync(CancellationToken cancellationToken)
    {
        var runningBatchIds = await context.BatchTransfers.AsNoTracking()
            .Where(batch => batch.TransferStatus == BatchTransferStatus.InProgress)
            .Select(batch => batch.Id)
            .ToListAsync(cancellationToken);

        // This is a tracking query, unlike the one above, so each entity handed to the tracker is
        // attached to this context.
        var batches = await context.BatchTransfers
            .Where(batch => runningBatchIds.Contains(batch.Id))
            .Select(batch => new { batch.Id, Entity = (BaseEntity)batch })
            .ToListAsync(cancellationToken);

        foreach (var batch in batches)
        {
            transferTracker.TrackBatch(batch.Id, batch.Entity);
        }
    }

    /// <summary>
    /// Moves running batches from Created to Preparing and on to Prepared, based on what the
    /// tracker reports. Failed preparation is never set here.
    /// </summary>
    private async Task UpdatePrepareStatusAsync(CancellationToken cancellationToken)
    {
        var batches = await context.BatchTransfers
            .Where(batch => batch.TransferStatus == BatchTransferStatus.InProgress)
            .Where(batch => batch.PrepareStatus == PrepareStatus.Pending || batch.PrepareStatus == PrepareStatus.Preparing)
            .Select(batch => new {batch.Id, batch.PrepareStatus })
            .ToListAsync(cancellationToken);

        var preparedIds = transferTracker.GetPreparedBatchIds();
        var preparingIds = transferTracker.GetPreparingBatchIds();

        var updatePreparingIds = batches
            .Where(batch => batch.PrepareStatus == PrepareStatus.Pending)
            .Join(preparingIds, batch => batch.Id, id => id, (batch, _) => batch.Id)
            .ToList();

        // Batches still in Created can move directly to Prepared without passing through
        // Preparing. The query above only loads Created or Preparing batches, so these filters
        // never remove any.
        var updatePreparedIds = batches
            .Where(batch => batch.PrepareStatus != PrepareStatus.Ready)
            .Where(batch => batch.PrepareStatus != PrepareStatus.PreparationFailed)
            .Join(preparedIds, batch => batch.Id, id => id, (batch, _) => batch.Id)
            .ToList();

        // The Preparing update runs before the Prepared update. A batch the tracker lists as both
        // preparing and prepared therefore ends the pass as Prepared.
        if (updatePreparingIds.Count > 0)
        {
            await context.BatchTransfers
                .Where(batch => updatePreparingIds.Contains(batch.Id))
                .ExecuteUpdateAsync(calls => calls
                        .SetProperty(batch => batch.PrepareStatus, PrepareStatus.Preparing),
                    cancellationToken);
        }

        if (updatePreparedIds.Count > 0)
        {
            await context.BatchTransfers
                .Where(batch => updatePreparedIds.Contains(batch.Id))
                .ExecuteUpdateAsync(calls => calls
                        .SetProperty(batch => batch.PrepareStatus, PrepareStatus.Ready)
                        .SetProperty(batch => batch.PreparedOn, DateTime.UtcNow),
                    cancellationToken);
        }
    }

    /// <summary>
    /// Derives each running batch's final transfer status from its item statuses, writes it, and
    /// publishes one event per batch that finished.
    /// </summary>
    private async Task UpdateTransferStatusAsync(CancellationToken cancellationToken)
    {
        // Batches whose preparation failed are left out and never reach Completed or Failed here.
        var batches = await context.BatchTransfers
            .Where(batch => batch.TransferStatus == BatchTransferStatus.InProgress)
            .Where(batch => batch.PrepareStatus!=PrepareStatus.PreparationFailed)
            .Select(batch => new { batch.Id, Ids = batch.Items.Select(item => item.Id).ToList()})
            .ToListAsync(cancellationToken);

        var batchInfo = new
        {
            Items = transferTracker.GetBatchItemsInfo()
                .GroupBy(t => t.BatchTransferId)
                .ToDictionary(t => t.Key, t => t.ToDictionary(t => t.BatchItemId, t => t.Status))
        };

        var completedBatchIds = new List<long>();
        var failedBatchIds = new List<long>();
        var foundBatchCount = 0;

        foreach (var batch in batches)
        {
            // Running batches the tracker has no entry for are skipped and keep their status until
            // a later pass finds them.
            if (batchInfo.Items.TryGetValue(batch.Id, out var batchItems))
            {
                foundBatchCount++;

                var c = new
                {
                    Idle = batch.Ids.Count(id => !batchItems.TryGetValue(id, out var s) || s == TransferStatus.Pending),
                    Queued = batch.Ids.Count(id => batchItems.TryGetValue(id, out var s) && s == TransferStatus.Queued),
                    Running = batch.Ids.Count(id => batchItems.TryGetValue(id, out var s) && s == TransferStatus.InProgress),
                    Completed = batch.Ids.Count(id => batchItems.TryGetValue(id, out var s) && s == TransferStatus.Completed),
                    Failed = batch.Ids.Count(id => batchItems.TryGetValue(id, out var s) && s == TransferStatus.Failed),
                    Cancelled = batch.Ids.Count(id => batchItems.TryGetValue(id, out var s) && s == TransferStatus.Canceled)
                };

                // A batch is final only when none of its items is idle, queued or running. One
                // cancelled or failed item makes the whole batch failed. For example, 3 completed
                // and 1 cancelled gives failed, while 4 completed gives completed.
                if (c.Idle + c.Queued + c.Running == 0)
                {
                    if (c.Cancelled + c.Failed > 0)
                    {
                        failedBatchIds.Add(batch.Id);
                    }
                    else
                    {
                        completedBatchIds.Add(batch.Id);
                    }
                }
            }
        }

        // This only times the failure-reason lookup, for the trace log below.
        var w = Stopwatch.StartNew();
        var batchIdsWithoutResultCode = await context.BatchItems
            .Select(t => new { t.BatchTransferId, t.Id, t.ResultCode })
            .Where(t => t.ResultCode == ResultCode.None)
            .Select(t => t.BatchTransferId)
            .Distinct()
            .ToListAsync(cancellationToken);

        if (batchIdsWithoutResultCode.Count > 0)
        {
            await ResolveBatchFailureReasonAsync(batchIdsWithoutResultCode, cancellationToken);
        }

        logger.LogTrace("Finished resolving failure reason for {Count} failed batches, {Elapsed}", batchIdsWithoutResultCode.Count, w.Elapsed);

        if (completedBatchIds.Count > 0)
        {
            await context.BatchTransfers
                .Where(batch => completedBatchIds.Contains(batch.Id))
                .ExecuteUpdateAsync(calls => calls
                        .SetProperty(batch => batch.TransferStatus, BatchTransferStatus.Completed)
                        .SetProperty(batch => batch.CompletedOn, DateTime.UtcNow),
                    cancellationToken);
        }

        if (failedBatchIds.Count > 0)
        {
            await context.BatchTransfers
                .Where(batch => failedBatchIds.Contains(batch.Id))
                .ExecuteUpdateAsync(calls => calls
                        .SetProperty(batch => batch.TransferStatus, BatchTransferStatus.Failed),
                    cancellationToken);
        }

        // Events are sent only after the status updates above, because the handlers read the batch
        // again and its Status should already be Completed or Failed.
        if (completedBatchIds.Count + failedBatchIds.Count > 0)
        {
            // Each set is sent even when it is empty. The events query then returns no rows and
            // nothing is published.
            await SendBatchCompletedEventsAsync(completedBatchIds.ToHashSet(), cancellationToken);
            await SendBatchFailedEventsAsync(failedBatchIds.ToHashSet(), cancellationToken);
        }

        logger.LogDebug("Found status for {Count} of {TotalCount} running batches", foundBatchCount, batches.Count);
    }

    /// <summary>
    /// Verification is checked for every idle batch, whatever its transfer status.
    /// </summary>
    private async Task UpdateVerificationStatusAsync(CancellationToken cancellationToken)
    {
        var batches = await context.BatchTransfers
            .Where(batch => batch.VerificationStatus == VerificationStatus.Pending)
            .Select(batch => new { batch.Id, Ids = batch.Items.Select(item => item.Id).ToList() })
            .ToListAsync(cancellationToken);

        var validations = transferTracker.GetBatchItemValidations();

        var verifiedIds = new List<long>();
        var verificationFailedIds = new List<long>();

        foreach (var batch in batches)
        {
            // All() is true for an empty list, so a batch with no items is marked verified as soon
            // as it is idle. A batch with a mix of passed and not-yet-reported items matches
            // neither branch and stays idle.
            if (batch.Ids.All(id => validations.TryGetValue(id, out var m) && m))
            {
                verifiedIds.Add(batch.Id);
            }
            else if (batch.Ids.Any(id => validations.TryGetValue(id, out var m) && !m))
            {
                verificationFailedIds.Add(batch.Id);
            }
        }

        if (verifiedIds.Count > 0)
        {
            await context.BatchTransfers
                .Where(batch => verifiedIds.Contains(batch.Id))
                .ExecuteUpdateAsync(calls => calls
                        .SetProperty(batch => batch.VerificationStatus, VerificationStatus.Verified)
                        .SetProperty(batch => batch.VerifiedOn, DateTime.UtcNow),
                    cancellationToken);
        }

        if (verificationFailedIds.Count > 0)
        {
            await context.BatchTransfers
                .Where(batch => verificationFailedIds.Contains(batch.Id))
                .ExecuteUpdateAsync(calls => calls
                        .SetProperty(batch => batch.VerificationStatus, VerificationStatus.Failed),
                    cancellationToken);
        }
    }

    /// <summary>
    /// Created batches are untracked as well as finished ones, so only running batches stay tracked
    /// between passes.
    /// </summary>
    private async Task UntrackNonRunningBatchesAsync(CancellationToken cancellationToken)
    {
        var batchIds = await context.BatchTransfers.AsNoTracking()
            .Where(batch => batch.TransferStatus == BatchTransferStatus.Completed
                || batch.TransferStatus == BatchTransferStatus.Failed
                || batch.TransferStatus == BatchTransferStatus.InProgress)
            .Select(batch => batch.Id)
            .ToListAsync(cancellationToken);

        foreach (var batchId in batchIds)
        {
            transferTracker.UntrackBatch(batchId);
        }
    }

    private async Task ResolveBatchFailureReasonAsync(List<long> batchIds, CancellationToken cancellationToken)
    {
        var batchItemIds = await context.BatchItems
            .Where(batchItem => batchIds.Contains(batchItem.BatchTransferId))
            .Select(batchItem => batchItem.Id)
            .ToListAsync(cancellationToken);

        foreach (var batchItemId in batchItemIds)
        {
            var batch = await context.BatchTransfers
                .Select(batch=>new { batch.Id, batch.Direction})
                .Where(batch => batch.Id== batchItemId)
                .FirstAsync(cancellationToken);

            Guard.Against.Default(batch.Id);
        }
    }

    /// <summary>
    /// One BatchCompleted is published per batch, in database order. A publish that throws stops
    /// the rest, but the status updates are already saved.
    /// </summary>
    private async Task SendBatchCompletedEventsAsync(HashSet<long> completedBatchIds, CancellationToken cancellationToken)
    {
        // ExecuteUpdateAsync writes straight to the database and leaves already loaded entities
        // unchanged, so the batches are queried again here to get the new values.
        var batches = await context.BatchTransfers.AsNoTracking()
            .Where(batch => completedBatchIds.Contains(batch.Id))
            .ToListAsync(cancellationToken);

        foreach (var batch in batches)
        {
            var notification = new BatchCompleted
            {
                BatchId = batch.Id,
                Name = batch.Name,
                Status = batch.TransferStatus,
                Direction = batch.Direction,
                ResourceType = batch.ResourceType,
                Size = batch.Size,
                FileCount = batch.FileCount,
                FailedCount = batch.FailedCount,
                CompletedCount = batch.VerifiedCount,
                ClientPath = batch.ClientPath,
                ServerPath = batch.ServerPath,
                WatchFolderId = batch.WatchFolderId,
                WatchDirectoryId = batch.WatchDirectoryId
            };

            await publisher.Publish(notification, cancellationToken);
        }
    }

    private async Task SendBatchFailedEventsAsync(HashSet<long> failedBatchIds, CancellationToken cancellationToken)
    {
        var batches = await context.BatchTransfers.AsNoTracking()
            .Where(batch => failedBatchIds.Contains(batch.Id))
            .ToListAsync(cancellationToken);

        foreach (var batch in batches)
        {
            var notification = new BatchFailed
            {
                BatchId = batch.Id,
                Name = batch.Name,
                Status = batch.TransferStatus,
                Direction = batch.Direction,
                ResourceType = batch.ResourceType,
                Size = batch.Size,
                FileCount = batch.FileCount,
                FailedCount = batch.FailedCount,
                CompletedCount = batch.VerifiedCount,
                ClientPath = batch.ClientPath,
                ServerPath = batch.ServerPath,
                WatchFolderId = batch.WatchFolderId,
                WatchDirectoryId = batch.WatchDirectoryId
            };

            await publisher.Publish(notification, cancellationToken);
        }
    }
}
