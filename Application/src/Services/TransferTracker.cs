using System.Collections.Concurrent;
using System.Diagnostics;
using Common;
using Domain.Entities;
using Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public class TransferTracker(
    [FromKeyedServices("UploadTaskPool")] ITaskPool uploadTaskPool,
    [FromKeyedServices("DownloadTaskPool")] ITaskPool downloadTaskPool,
    ILogger<TransferTracker> logger
) : ITransferTracker
{
    private readonly ConcurrentDictionary<long, BatchTransfer> _runningBatches = new();
    private readonly ConcurrentDictionary<long, ActiveTransferState> _activeTransfers = new();
    private long _activeTransferSequence;

    /// <summary>
    /// Gets a read-only view of currently running batches, keyed by batch ID.
    /// </summary>
    public IReadOnlyDictionary<long, BatchTransfer> RunningBatches => _runningBatches.AsReadOnly();

    /// <summary>
    /// Tracks a batch transfer as currently running.
    /// </summary>
    public void TrackBatch(BatchTransfer batch)
    {
        // A second batch with the same id is ignored, and the first instance stays tracked.
        _runningBatches.TryAdd(batch.Id, batch);
    }

    /// <summary>
    /// Removes a specific batch from the tracked list by its ID.
    /// </summary>
    /// <param name="batchId">The ID of the batch to remove.</param>
    public void UntrackBatch(long batchId)
    {
        _runningBatches.TryRemove(batchId, out _);
    }

    /// <summary>
    /// Gets a specific batch from the tracked list by its ID.
    /// </summary>
    /// <param name="batchId">The ID of the batch to get.</param>
    public BatchTransfer? GetRunningBatch(long batchId)
    {
        return _runningBatches.TryGetValue(batchId, out var batch) ? batch : null;
    }

    public ActiveTransferLease RegisterActiveTransfer(
        long itemId,
        long batchId,
        TransferDirection direction
    )
    {
        var activeTransfer = new ActiveTransferState
        {
            ItemId = itemId,
            BatchId = batchId,
            Direction = direction,
            Sequence = Interlocked.Increment(ref _activeTransferSequence),
        };

        // An item id maps to one state. A second registration for the same item overwrites the
        // first, and the new Sequence puts it among the newest.
        if (!_activeTransfers.TryAdd(itemId, activeTransfer))
        {
            logger.LogWarning(
                "Replacing existing active transfer registration for item {ItemId}.",
                itemId
            );
            // The replaced state is no longer tracked, but its lease can still complete it;
            // CompleteActiveTransfer then leaves the new entry alone.
            _activeTransfers[itemId] = activeTransfer;
        }

        return new ActiveTransferLease(this, activeTransfer);
    }

    public async Task<TransferTrimResult> TrimActiveTransfersAsync(
        TransferDirection direction,
        int maxActiveTransfers,
        TimeSpan timeout,
        CancellationToken cancellationToken
    )
    {
        // Snapshot of this direction's transfers, oldest first by Sequence, so later registrations
        // are the ones trimmed.
        var activeSnapshot = _activeTransfers
            .Values.Where(transfer => transfer.Direction == direction)
            .OrderBy(transfer => transfer.Sequence)
            .ToList();

        // A negative limit counts as zero, so every active transfer in this direction is asked to
        // requeue.
        var allowedActiveTransfers = Math.Max(0, maxActiveTransfers);
        var activeCount = activeSnapshot.Count;
        var requestedCount = activeCount - allowedActiveTransfers;

        // At or under the limit nothing is requested and all three lists come back empty.
        if (requestedCount <= 0)
        {
            return new TransferTrimResult([], [], []);
        }

        // Newest transfers are asked to requeue first. With 7 active and a limit of 4,
        // requestedCount is 3, so the three highest sequences are picked.
        var transfersToRequeue = activeSnapshot
            .OrderByDescending(transfer => transfer.Sequence)
            .Take(requestedCount)
            .ToList();

        var requestedIds = transfersToRequeue.Select(transfer => transfer.ItemId).ToList();

        logger.LogInformation(
            "Requesting concurrency requeue for {Count} {Direction} transfers: {TransferIds}",
            transfersToRequeue.Count,
            direction,
            string.Join(", ", requestedIds)
        );

        foreach (var transfer in transfersToRequeue)
            transfer.RequestRequeue();

        // A zero or negative timeout returns at once; the result then shows which requested
        // transfers had already completed.
        if (timeout <= TimeSpan.Zero)
        {
            return BuildTrimResult(requestedIds, transfersToRequeue);
        }

        var completionTask = Task.WhenAll(
            transfersToRequeue.Select(transfer => transfer.CompletionTask)
        );
        // Cancellation ends the delay task, which WhenAny treats as finished without throwing, so
        // the method still returns a result instead of an exception.
        var timeoutTask = Task.Delay(timeout, cancellationToken);
        // Waits for whichever comes first, all requested transfers finishing or the timeout; the
        // result is built the same way either way.
        await Task.WhenAny(completionTask, timeoutTask);

        return BuildTrimResult(requestedIds, transfersToRequeue);
    }

    internal void CompleteActiveTransfer(
        ActiveTransferState activeTransfer,
        TransferExecutionResult result
    )
    {
        // Completion happens before removal, so anyone awaiting CompletionTask is released even
        // when the entry was already replaced.
        activeTransfer.Complete(result);

        // Removes the entry only if it is still this exact instance, so completing a replaced
        // registration cannot drop the one that replaced it.
        if (
            _activeTransfers.TryGetValue(activeTransfer.ItemId, out var trackedTransfer)
            && ReferenceEquals(trackedTransfer, activeTransfer)
        )
            _activeTransfers.TryRemove(activeTransfer.ItemId, out _);
    }

    private static TransferTrimResult BuildTrimResult(
        IReadOnlyList<long> requestedIds,
        IReadOnlyList<ActiveTransferState> transfersToRequeue
    )
    {
        // IsCompleted is read at call time; a transfer finishing between the two queries could
        // appear in both lists or neither.
        var completedIds = transfersToRequeue
            .Where(transfer => transfer.IsCompleted)
            .Select(transfer => transfer.ItemId)
            .ToList();
        var activeIds = transfersToRequeue
            .Where(transfer => !transfer.IsCompleted)
            .Select(transfer => transfer.ItemId)
            .ToList();

        return new TransferTrimResult(requestedIds, completedIds, activeIds);
    }

    /// <summary>
    /// Pauses a specific batch asynchronously.
    /// </summary>
    public async Task PauseBatchAsync(long batchId, CancellationToken cancellationToken)
    {
        var batch = _runningBatches.GetValueOrDefault(batchId);
        if (batch is null)
        {
            logger.LogWarning("No running batch found with ID {BatchId} to pause.", batchId);
            return;
        }

        var sw = Stopwatch.StartNew();
        logger.LogInformation("Pausing batch {BatchId}...", batchId);

        // pausing means cancelling the batch, but with a different status
        batch.Pause();

        // cancel pool batch
        if (batch.Direction == TransferDirection.Download)
            downloadTaskPool.CancelBatch($"{batch.Id}");
        else
            uploadTaskPool.CancelBatch($"{batch.Id}");

        // Pause returns only after every active transfer of this batch has completed, not merely
        // after the pool cancel.
        await WaitForActiveTransfersAsync(new HashSet<long> { batchId }, cancellationToken);

        sw.Stop();
        logger.LogInformation(
            "Batch {BatchId} paused in {ElapsedMilliseconds} ms.",
            batchId,
            sw.ElapsedMilliseconds
        );

        // and remove it from tracked list
        RemoveBatch(batchId);
    }

    /// <summary>
    /// Pauses multiple batches asynchronously in parallel.
    /// </summary>
    public async Task PauseBatchesAsync(List<long> batchIds, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        logger.LogInformation("Pausing batches {BatchIds}...", string.Join(", ", batchIds));

        // All pauses run at once; an unknown id only logs a warning and does not fail the others.
        var tasks = batchIds.Select(batchId => PauseBatchAsync(batchId, cancellationToken));
        await Task.WhenAll(tasks);

        sw.Stop();
        logger.LogInformation(
            "Batches {BatchIds} paused in {ElapsedMilliseconds} ms.",
            string.Join(", ", batchIds),
            sw.ElapsedMilliseconds
        );
    }

    /// <summary>
    /// Cancels a specific batch asynchronously.
    /// </summary>
    public Task CancelBatchAsync(long batchId, CancellationToken cancellationToken)
    {
        var batch = _runningBatches.GetValueOrDefault(batchId);
        if (batch is null)
        {
            logger.LogWarning("No running batch found with ID {BatchId} to cancel.", batchId);
            return Task.CompletedTask;
        }

        var sw = Stopwatch.StartNew();
        logger.LogInformation("Cancelling batch {BatchId}...", batchId);

        // Unlike pause, cancel does not cancel the pool batch and does not wait for active
        // transfers before untracking.
        batch.Cancel();

        sw.Stop();
        logger.LogInformation(
            "Batch {BatchId} cancelled in {ElapsedMilliseconds} ms.",
            batchId,
            sw.ElapsedMilliseconds
        );

        // and remove it from tracked list
        RemoveBatch(batchId);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels multiple batches asynchronously in parallel.
    /// </summary>
    public async Task CancelBatchesAsync(List<long> batchIds, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        logger.LogInformation("Cancelling batches {BatchIds}...", string.Join(", ", batchIds));

        // cancel batches in parallel
        var tasks = batchIds.Select(batchId => CancelBatchAsync(batchId, cancellationToken));
        await Task.WhenAll(tasks);

        sw.Stop();
        logger.LogInformation(
            "Batches {BatchIds} cancelled in {ElapsedMilliseconds} ms.",
            string.Join(", ", batchIds),
            sw.ElapsedMilliseconds
        );
    }

    /// <summary>
    /// Cancels all currently running batches asynchronously.
    /// </summary>
    public Task CancelAllBatchesAsync(CancellationToken cancellationToken)
    {
        // Enumerates the live dictionary; batches added or removed meanwhile may or may not be
        // visited.
        foreach (var batch in _runningBatches.Values)
        {
            batch.Cancel();
            if (batch.Direction == TransferDirection.Download)
                downloadTaskPool.CancelBatch($"{batch.Id}");
            else
                uploadTaskPool.CancelBatch($"{batch.Id}");
        }
        logger.LogInformation(
            "Cancelling all ({Count}) running batches...",
            _runningBatches.Count
        );

        logger.LogInformation(
            "All running batches ({Count}) have been cancelled.",
            _runningBatches.Count
        );

        // and remove them from tracked list (retained after 5min)
        RemoveAllBatches(_runningBatches.Keys.ToList(), cancellationToken);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Pauses all currently running batches asynchronously.
    /// </summary>
    public async Task PauseAllBatchesAsync(CancellationToken cancellationToken)
    {
        // cache keys, because pausing fails the pool cancellation which removes the batch from the dictionary
        var runningBatches = _runningBatches.Values.ToList();

        logger.LogInformation(
            "Pausing all ({Count}) running batches...",
            runningBatches.Count
        );

        // cancel all batches (in pool)
        foreach (var batch in runningBatches)
        {
            batch.Pause();
            if (batch.Direction == TransferDirection.Download)
                downloadTaskPool.CancelBatch($"{batch.Id}");
            else
                uploadTaskPool.CancelBatch($"{batch.Id}");
        }

        // wait until paused batches are finished
        await WaitForActiveTransfersAsync(
            runningBatches.Select(batch => batch.Id).ToHashSet(),
            cancellationToken
        );

        logger.LogInformation(
            "All running batches ({Count}) have been paused.",
            runningBatches.Count
        );

        // and remove them from tracked list, as a single pause does: their cancelled token sources
        // can't be reset, so a resume tracks a fresh instance
        foreach (var batch in runningBatches)
        {
            RemoveBatch(batch.Id);
        }
    }

    private async Task WaitForActiveTransfersAsync(
        IReadOnlySet<long> batchIds,
        CancellationToken cancellationToken
    )
    {
        // An empty set returns immediately instead of scanning the active transfers.
        if (batchIds.Count == 0)
        {
            return;
        }

        // Loops because new transfers for these batches can register while earlier ones are being
        // awaited; it only returns once a scan finds none.
        while (true)
        {
            var activeCompletions = _activeTransfers
                .Values.Where(transfer => batchIds.Contains(transfer.BatchId))
                .Select(transfer => transfer.CompletionTask)
                .ToList();

            if (activeCompletions.Count == 0)
            {
                return;
            }

            // Cancellation stops the wait and throws, leaving the batch paused but still tracked,
            // because RemoveBatch is not reached.
            await Task.WhenAll(activeCompletions).WaitAsync(cancellationToken);
        }
    }

    private void RemoveBatch(long batchId)
    {
        _runningBatches.TryRemove(batchId, out _);
    }

    private void RemoveAllBatches(List<long> batchIds, CancellationToken cancellationToken)
    {
        // Fire-and-forget: after five minutes the cancelled batches are removed; batches tracked
        // or resumed after this call stay. Cancelling the token skips the removal, and the
        // resulting exception is never observed.
        _ = Task.Run(
            async () =>
            {
                await Task.Delay(TimeSpan.FromMinutes(5), cancellationToken);

                batchIds.ForEach(RemoveBatch);

                logger.LogInformation("Removed all cancelled batches from tracking after timeout.");
            },
            cancellationToken
        );
    }

    public void ResumeBatch(BatchTransfer batch)
    {
        // put it back in tracking
        var batchTransfer = _runningBatches.GetOrAdd(batch.Id, batch);
        batchTransfer.Resume();
        // but its items have to be done again
    }
}
