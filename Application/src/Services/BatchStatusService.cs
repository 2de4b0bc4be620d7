/*
 * Runs one status-update pass over batch transfers and reports outcomes. UpdateBatchStatusesAsync
 * calls five steps in a fixed order. First, the current user's in-progress batches are registered
 * with the transfer tracker. The three middle steps then move batches between statuses. Last,
 * batches in a terminal status are removed from the tracker. Helper methods read batches by id and
 * publish BatchCompleted or BatchFailed notifications through MediatR.
 */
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

namespace Application.Services;

public partial class BatchStatusService (
    IApplicationDbContext context,
    ICurrentUser user,
    ITransferTracker transferTracker,
    IPublisher publisher,
    ILogger<BatchStatusService> logger) : IBatchStatusService
{
    /// <summary>
    /// Tracking runs first and untracking runs last. A batch that finishes during this pass
    /// therefore stays tracked through the middle steps and is released at the end of the same
    /// pass.
    /// </summary>
    public async Task UpdateBatchStatusesAsync(CancellationToken cancellationToken)
    {
        await TrackRunningBatchesAsync(cancellationToken);
        await TransitionBatchesAsync(cancellationToken);
        await UpdateBatchTransitionsAsync(cancellationToken);
        await ProcessBatchStatusTransitionsAsync(cancellationToken);
        await UntrackNonRunningBatchesAsync(cancellationToken);
    }

    private async Task TrackRunningBatchesAsync(CancellationToken cancellationToken)
    {
        // Only batches created by the current user are selected. AsNoTracking hands the tracker
        // detached snapshots rather than context-tracked entities.
        var runningBatches = await context.BatchTransfers.AsNoTracking()
            .Where(batch => batch.CreatedById == user.GetUserId())
            .Where(batch => batch.TransferStatus == BatchTransferStatus.InProgress)
            .ToListAsync(cancellationToken);

        foreach (var batch in runningBatches)
        {
            transferTracker.TrackBatch(batch);
        }
    }

    /// <summary>
    /// Finished and canceled batches are untracked, so only running batches stay tracked between
    /// passes.
    /// </summary>
    private async Task UntrackNonRunningBatchesAsync(CancellationToken cancellationToken)
    {
        // There is no user filter here, so terminal batches of every creator are untracked. Each
        // pass re-selects every terminal batch, not just those that finished recently. Only ids
        // are loaded.
        var batchIds = await context.BatchTransfers.AsNoTracking()
            .Where(batch => batch.TransferStatus == BatchTransferStatus.Completed
                || batch.TransferStatus == BatchTransferStatus.Failed
                || batch.TransferStatus == BatchTransferStatus.Canceled)
            .Select(batch => batch.Id)
            .ToListAsync(cancellationToken);

        foreach (var batchId in batchIds)
        {
            transferTracker.UntrackBatch(batchId);
        }
    }

    /// <summary>
    /// Delegates unchanged to BackFillMissingStatusAndReason and adds no work of its own.
    /// </summary>
    private Task ResolveBatchFailureReasonAsync(List<long> batchIds, CancellationToken cancellationToken)
        => BackFillMissingStatusAndReason(batchIds, cancellationToken);

    private async Task SendBatchCompletedEventsAsync(HashSet<long> completedBatchIds, CancellationToken cancellationToken)
    {
        // Ids with no matching row produce no event, and an empty set publishes nothing.
        var batches = await context.BatchTransfers.AsNoTracking()
            .Where(batch => completedBatchIds.Contains(batch.Id))
            .ToListAsync(cancellationToken);

        foreach (var batch in batches)
        {
            // CompletedCount is filled from VerifiedCount. Status is whatever is stored at the
            // moment of this read.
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

            // Notifications are awaited one at a time, so an exception from a handler stops the
            // remaining notifications.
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
            // The fields are mapped exactly as in SendBatchCompletedEventsAsync; only the
            // notification type differs.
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
