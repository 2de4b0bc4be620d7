/*
 * Shared scheduling loop for transfer workers. Each cycle it asks the subclass for queued assets,
 * up to the free room under a 5000-task pool cap. Assets already in flight or awaiting a state
 * save are excluded, and one pool task per asset is added, grouped by batch id. A per-asset
 * counter marks assets in flight: it rises when a task is added and falls when that task finishes.
 * When a transfer reports Requeued, buffers are flushed and a replacement task reloads the asset
 * from the database before retrying.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Common;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

/// <summary>
/// Base class for upload and download transfer workers.
/// </summary>
public abstract class TransferWorkerBase<TWorker, TCompletedPart>
    : WorkerBase<TWorker>
{
    /// <summary>
    /// Example: with 4800 tasks in the pool, at most 200 assets are requested; at 5000 or more the
    /// cycle ends at once.
    /// </summary>
    private const int MaxQueuedTasks = 5000;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ITransferTracker _transferTracker;
    private readonly ITaskPool _taskPool;
    private readonly ILogger<TWorker> _logger;
    /// <summary>
    /// Maps an asset id to the number of added pool tasks that have not yet finished. The count is
    /// normally 1. A requeue adds a replacement while the original task is still running, so it
    /// briefly reaches 2.
    /// </summary>
    private readonly ConcurrentDictionary<long, int> _scheduledTransfers = new();

    protected abstract string TransferType
    {
        get;
    }

    protected TransferWorkerBase(
        IServiceScopeFactory scopeFactory,
        ITransferTracker transferTracker,
        ITaskPool taskPool,
        ICurrentUser user,
        ILogger<TWorker> logger) : base(user, logger, addJitter: true)
    {
        _scopeFactory = scopeFactory;
        _transferTracker = transferTracker;
        _taskPool = taskPool;
        _logger = logger;
    }

    protected sealed override async Task ProcessJobAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();

        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        var transferStateBuffer = scope.ServiceProvider.GetRequiredService<ISaveTransferStateBuffer>();

        var remainingTotalTasks = MaxQueuedTasks - _taskPool.TotalTasks;

        if (remainingTotalTasks <= 0)
        {
            return;
        }

        // Excludes both in-flight assets and assets whose state is still buffered, so the query
        // does not pick up an asset whose stored state lags behind.
        var trackedItemIds = _scheduledTransfers.Keys
            .ToHashSet();
        trackedItemIds.UnionWith(transferStateBuffer.GetPendingSaveTransferIds());

        var queueResult = await QueueAssetsAsync(
            mediator,
            remainingTotalTasks,
            trackedItemIds.ToList(),
            cancellationToken);

        if (queueResult.Items.Count == 0)
        {
            return;
        }

        _logger.LogInformation(
            "Adding {TransferType} tasks for {Count} assets",
            TransferType,
            queueResult.Items.Count);

        foreach (var asset in queueResult.Items)
        {
            // Skips assets scheduled after the id snapshot was taken. TryAddTransferTask repeats
            // this check atomically.
            if (_scheduledTransfers.ContainsKey(asset.Id))
            {
                continue;
            }

            // Throwing here abandons the rest of this cycle's assets; WorkerBase catches and logs
            // the exception.
            var batch = _transferTracker.GetRunningBatch(asset.BatchId) ??
                        throw new InvalidOperationException("Asset has no running batch");

            // Assets with no entry start from an empty list of completed parts.
            var completedParts = queueResult.CompletedPartsByItemId
                .GetValueOrDefault(asset.Id, []);

            TryAddTransferTask(
                asset,
                async () => await TransferAssetAsync(
                    asset,
                    batch,
                    completedParts,
                    cancellationToken),
                cancellationToken);
        }
    }

    /// <summary>
    /// Queues pending assets for transfer.
    /// </summary>
    protected abstract Task<QueueTransferAssetsResult> QueueAssetsAsync(
        IMediator mediator,
        int maxTasks,
        List<long> trackedItemIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Hook that shapes the reload query in TransferAssetByIdAsync. The default leaves the query
    /// unchanged.
    /// </summary>
    protected virtual IQueryable<BatchItem> ConfigureAssetQuery(IQueryable<BatchItem> query)
    {
        return query;
    }

    protected abstract Task<List<TCompletedPart>> LoadCompletedPartsAsync(
        IApplicationDbContext context,
        long assetId,
        CancellationToken cancellationToken);

    protected abstract Task<TransferExecutionResult> ExecuteTransferAsync(
        IServiceProvider serviceProvider,
        BatchItem asset,
        List<TCompletedPart> completedParts,
        BatchTransfer batch);

    /// <summary>
    /// Runs one asset and does nothing if its batch is no longer in progress. Errors are logged and
    /// not rethrown. The finally block always signals the asset's completion source, whether the
    /// transfer succeeded, was skipped, or failed.
    /// </summary>
    private async Task TransferAssetAsync(
        BatchItem asset,
        BatchTransfer batch,
        List<TCompletedPart> completedParts,
        CancellationToken cancellationToken)
    {
        try
        {
            if (batch.TransferStatus != BatchTransferStatus.InProgress)
            {
                return;
            }

            await using var scope = _scopeFactory.CreateAsyncScope();

            var result = await ExecuteTransferAsync(scope.ServiceProvider, asset, completedParts, batch);

            if (result == TransferExecutionResult.Requeued)
            {
                // Flushes parts and state before scheduling the replacement, because the
                // replacement rereads the asset and its parts from the database.
                await FlushRequeuedTransferAsync(cancellationToken);

                // Uses the counting add: this asset's key is still present while the current task
                // runs, so TryAdd would refuse it.
                AddReplacementTransferTask(
                    asset,
                    async () => await TransferAssetByIdAsync(asset.Id, cancellationToken),
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Error processing {TransferType} asset '{Asset}'",
                TransferType,
                asset.Id);
        }
        finally
        {
            // TrySetResult does not throw if the source was already completed.
            asset.ProcessedCompletionSource.TrySetResult();
        }
    }

    /// <summary>
    /// Reloads the asset without change tracking. It returns without transferring if the item is
    /// missing, no longer Queued, or its batch is not InProgress, either in the database or in the
    /// tracker.
    /// </summary>
    private async Task TransferAssetByIdAsync(long assetId, CancellationToken cancellationToken)
    {
        BatchItem asset;
        List<TCompletedPart> completedParts;

        // The scope is closed before the transfer starts; TransferAssetAsync opens its own scope
        // for the execution.
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
            var query = ConfigureAssetQuery(context.BatchItems.AsNoTracking());
            var item = await query.FirstOrDefaultAsync(
                item => item.Id == assetId,
                cancellationToken);

            if (item is null or { TransferStatus: not TransferStatus.Queued })
            {
                return;
            }

            var isBatchActive = await context.BatchTransfers.AsNoTracking().AnyAsync(
                activeBatch => activeBatch.Id == item.BatchId && activeBatch.TransferStatus == BatchTransferStatus.InProgress,
                cancellationToken);

            if (!isBatchActive)
            {
                return;
            }

            asset = item;
            completedParts = await LoadCompletedPartsAsync(context, item.Id, cancellationToken);
        }

        // The database may report the batch as InProgress while the tracker holds no running batch
        // object, so both are checked.
        var batch = _transferTracker.GetRunningBatch(asset.BatchId);
        if (batch is null or { TransferStatus: not BatchTransferStatus.InProgress })
        {
            return;
        }

        await TransferAssetAsync(asset, batch, completedParts, cancellationToken);
    }

    private bool TryAddTransferTask(
        BatchItem asset,
        Func<Task> transferTask,
        CancellationToken cancellationToken)
    {
        // Atomic guard: if two cycles race for the same id, only one of them adds a task.
        if (!_scheduledTransfers.TryAdd(asset.Id, 1))
        {
            return false;
        }

        AddTrackedTransferTask(asset, transferTask, cancellationToken);
        return true;
    }

    private void AddReplacementTransferTask(
        BatchItem asset,
        Func<Task> transferTask,
        CancellationToken cancellationToken)
    {
        _scheduledTransfers.AddOrUpdate(
            asset.Id,
            _ => 1,
            (_, scheduledCount) => scheduledCount + 1);

        AddTrackedTransferTask(asset, transferTask, cancellationToken);
    }

    private void AddTrackedTransferTask(
        BatchItem asset,
        Func<Task> transferTask,
        CancellationToken cancellationToken)
    {
        var task = new TaskPoolTask(
            transferTask,
            cancellationToken,
            asset.CreatedOn.Ticks,
            asset.Id);

        try
        {
            // The batch id string is the pool's grouping key for this task.
            _taskPool.AddTasks($"{asset.BatchId}", [task], cancellationToken);
            // Fire-and-forget observer that releases the asset's count when the pool task ends.
            _ = ObserveTransferTaskAsync(asset.Id, task);
        }
        catch
        {
            // If adding to the pool fails, the increment is undone so the asset does not stay
            // marked as scheduled.
            ReleaseScheduledTransfer(asset.Id);
            throw;
        }
    }

    private async Task ObserveTransferTaskAsync(long assetId, TaskPoolTask task)
    {
        // Only completion matters here; failures are swallowed because TransferAssetAsync logs its
        // own errors.
        try
        {
            await task.WhenCompleteAsync();
        }
        catch
        {
        }
        finally
        {
            ReleaseScheduledTransfer(assetId);
        }
    }

    /// <summary>
    /// Compare-and-swap loop. A count of 1 is removed only if it is still 1, and a higher count is
    /// decremented only if it is unchanged; a lost race retries. Example: 2 becomes 1, then on the
    /// next release the key is removed. The loop exits if the key is already gone.
    /// </summary>
    private void ReleaseScheduledTransfer(long assetId)
    {
        while (_scheduledTransfers.TryGetValue(assetId, out var scheduledCount))
        {
            if (scheduledCount <= 1)
            {
                if (_scheduledTransfers.TryRemove(new KeyValuePair<long, int>(assetId, scheduledCount)))
                {
                    return;
                }

                continue;
            }

            if (_scheduledTransfers.TryUpdate(assetId, scheduledCount - 1, scheduledCount))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Writes parts first, then transfer state, using a scope separate from the caller's.
    /// </summary>
    private async Task FlushRequeuedTransferAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();

        var transferPartManager = scope.ServiceProvider.GetRequiredService<ITransferPartManager>();
        var transferStateBuffer = scope.ServiceProvider.GetRequiredService<ISaveTransferStateBuffer>();

        await transferPartManager.FlushBufferAsync(cancellationToken);
        await transferStateBuffer.SaveTransfersAsync(cancellationToken);
    }

    /// <summary>
    /// Disposes the task pool before the base service.
    /// </summary>
    public override void Dispose()
    {
        _taskPool.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Queued assets paired with their already-completed parts, keyed by item id.
    /// </summary>
    protected sealed record QueueTransferAssetsResult(
        List<BatchItem> Items,
        Dictionary<long, List<TCompletedPart>> CompletedPartsByItemId);
}
