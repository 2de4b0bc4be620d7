/*
 * Supplies the download steps of TransferWorkerBase: queuing download assets through MediatR,
 * reading which part numbers of an item are already completed, and handing an asset to the
 * download manager. The delay comes from the current app configuration, and the pool given to the
 * base is the one registered under the key "DownloadTaskPool".
 */
using Application.Common.Interfaces;
using Application.Downloads;
using Application.Downloads.Commands;
using Application.Services;
using Application.Users;
using Common;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class DownloadWorker : TransferWorkerBase<DownloadWorker, int>
{
    private readonly IAppConfig _appConfig;

    public DownloadWorker(
        IServiceScopeFactory scopeFactory,
        IAppConfig appConfig,
        [FromKeyedServices("DownloadTaskPool")] ITaskPool taskPool,
        ITransferTracker transferTracker,
        ILogger<DownloadWorker> logger,
        ICurrentUser user)
        : base(scopeFactory, transferTracker, taskPool, user, logger)
    {
        _appConfig = appConfig;
    }

    protected override string TransferType => "download";

    protected override int GetIntervalDelay()
        => _appConfig.Current.DownloadWorkerIntervalMs;

    protected override async Task<QueueTransferAssetsResult> QueueAssetsAsync(
        IMediator mediator,
        int maxTasks,
        List<long> trackedItemIds,
        CancellationToken cancellationToken)
    {
        // The command carries both maxTasks and the already tracked item ids. Its items and its
        // completed parts per item id are passed unchanged into the base's result type.
        var result = await mediator.Send(
            new QueueDownloadAssetsCommand(maxTasks, trackedItemIds),
            cancellationToken
        );
        return new QueueTransferAssetsResult(result.Items, result.CompletedPartsByItemId);
    }

    protected override Task<List<int>> LoadCompletedPartsAsync(
        IApplicationDbContext context,
        long assetId,
        CancellationToken cancellationToken)
    {
        // A read-only query without change tracking that returns the item's completed part numbers
        // in ascending order. For example, stored parts 3, 1 and 2 come back as [1, 2, 3], and an
        // item with no completed parts gives an empty list.
        return context.CompletedParts
            .AsNoTracking()
            .Where(part => part.BatchItemId == assetId)
            .OrderBy(part => part.PartNumber)
            .Select(part => part.PartNumber)
            .ToListAsync(cancellationToken);
    }

    protected override Task<TransferExecutionResult> ExecuteTransferAsync(
        IServiceProvider serviceProvider,
        BatchItem asset,
        List<int> completedPartNumbers,
        BatchTransfer batch)
    {
        var downloadManager = serviceProvider.GetRequiredService<IDownloadManager>();
        // The tokens come from the batch, not from the worker's stopping token, so pausing or
        // cancelling the batch is what reaches the running download.
        return downloadManager.DownloadAssetAsync(
            asset,
            completedPartNumbers,
            batch.PauseTokenSource.Token,
            batch.CancelTokenSource.Token
        );
    }
}
