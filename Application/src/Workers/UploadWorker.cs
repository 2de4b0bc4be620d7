/*
 * Upload specialisation of the transfer scheduler. Queuing is delegated to a mediator command,
 * which receives the free capacity and the excluded ids. On a requeue the asset is reloaded
 * together with its parent, and its stored completed parts are loaded in part-number order. Each
 * upload runs through the upload manager, driven by the batch's pause and cancel tokens.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Uploads;
using Application.Uploads.Commands;
using Application.Users;
using Common;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Uploader.Models;

namespace Application.Workers;

/// <summary>
/// Background worker for processing upload tasks.
/// </summary>
public class UploadWorker(
    IServiceScopeFactory scopeFactory,
    ITransferTracker transferTracker,
    IAppConfig appConfig,
    [FromKeyedServices(WorkerPoolKeys.UploadTaskPool)] ITaskPool taskPool,
    ILogger<UploadWorker> logger,
    ICurrentUser user) 
    : TransferWorkerBase<UploadWorker, CompletedUploadPart>(
        scopeFactory,
        transferTracker,
        taskPool,
        user,
        logger)
{
    /// <summary>
    /// Primary constructor parameters are captured into a field so the interval can be read on
    /// every cycle.
    /// </summary>
    private readonly IAppConfig _appConfig = appConfig;

    protected override string TransferType => "upload";

    protected override int GetIntervalDelay() => _appConfig.Current.UploadWorkerIntervalMs;

    /// <summary>
    /// Passes the capacity and excluded ids straight into the command and repackages its result for
    /// the base class.
    /// </summary>
    protected override async Task<QueueTransferAssetsResult> QueueAssetsAsync(
        IMediator mediator,
        int maxTasks,
        List<long> trackedItemIds,
        CancellationToken cancellationToken)
    {
        var result = await mediator.Send(
            new QueueUploadAssetsCommand(maxTasks, trackedItemIds),
            cancellationToken);

        return new QueueTransferAssetsResult(result.Items, result.CompletedPartsByItemId);
    }

    protected override IQueryable<BatchItem> ConfigureAssetQuery(IQueryable<BatchItem> query)
    {
        // Adds the parent to the reload query used by the base class for requeued assets.
        return query.Include(item => item.Parent);
    }

    protected override Task<List<CompletedUploadPart>> LoadCompletedPartsAsync(
        IApplicationDbContext context,
        long assetId,
        CancellationToken cancellationToken)
    {
        // Returns the parts ordered by part number, each with its ETag, for the given asset only.
        return context.CompletedParts
            .AsNoTracking()
            .Where(part => part.BatchItemId == assetId)
            .OrderBy(part => part.PartNumber)
            .Select(part => new CompletedUploadPart
            {
                PartNumber = part.PartNumber,
                ETag = part.ETag!
            })
            .ToListAsync(cancellationToken);
    }

    protected override Task<TransferExecutionResult> ExecuteTransferAsync(
        IServiceProvider serviceProvider,
        BatchItem asset,
        List<CompletedUploadPart> completedParts,
        BatchTransfer batch)
    {
        var uploadManager = serviceProvider.GetRequiredService<IUploadManager>();
        // Pausing or cancelling the batch reaches the upload through these two tokens; the
        // worker's own stopping token is not passed here.
        return uploadManager.UploadAssetAsync(
            asset,
            completedParts,
            batch.PauseTokenSource.Token,
            batch.CancelTokenSource.Token);
    }
}
