/*
 * Applies new upload and download limits to two keyed task pools. Where a limit went down, it asks
 * the transfer tracker to trim active transfers in that direction to the new number. The old
 * targets are read before any setter runs, since the decision compares old with new. The trims for
 * the two directions run together, each given a five-second timeout. Transfers still not requeued
 * after that are only logged, and the handler then returns normally.
 */
using Application.Common.Interfaces;
using Application.Services;
using Common;
using Microsoft.Extensions.DependencyInjection;

namespace Application.Transfers.Commands;

/// <summary>
/// Both limits default to 300 when not given.
/// </summary>
public record SetTransferConcurrencyCommand(int MaxConcurrentDownloads = 300, int MaxConcurrentUploads = 300) : IRequest;

public class SetTransferConcurrencyCommandHandler(
    [FromKeyedServices("UploadTaskPool")] ITaskPool uploadTaskPool,
    [FromKeyedServices("DownloadTaskPool")] ITaskPool downloadTaskPool,
    ITransferTracker transferTracker,
    ILogger<SetTransferConcurrencyCommandHandler> logger)
    : IRequestHandler<SetTransferConcurrencyCommand>
{
    private static readonly TimeSpan TrimTimeout = TimeSpan.FromSeconds(5);

    public async Task Handle(SetTransferConcurrencyCommand request, CancellationToken cancellationToken)
    {
        // Captured before the setters below so the comparison uses the earlier targets.
        var previousUploadTarget = uploadTaskPool.TargetRunningTasks;
        var previousDownloadTarget = downloadTaskPool.TargetRunningTasks;

        // The same number is used both as the pool's task cap and as its target connection count.
        uploadTaskPool.SetMaxConcurrentTasks(request.MaxConcurrentUploads);
        uploadTaskPool.SetTargetConnections(request.MaxConcurrentUploads);

        downloadTaskPool.SetMaxConcurrentTasks(request.MaxConcurrentDownloads);
        downloadTaskPool.SetTargetConnections(request.MaxConcurrentDownloads);

        var trimTasks = new List<Task<TransferTrimResult>>();

        // Only a lower limit triggers a trim: going from 300 to 100 uploads trims uploads to 100,
        // while raising or keeping a limit adds no work.
        if (request.MaxConcurrentUploads < previousUploadTarget)
        {
            trimTasks.Add(transferTracker.TrimActiveTransfersAsync(
                Domain.Enums.TransferDirection.Upload,
                request.MaxConcurrentUploads,
                TrimTimeout,
                cancellationToken));
        }

        if (request.MaxConcurrentDownloads < previousDownloadTarget)
        {
            trimTasks.Add(transferTracker.TrimActiveTransfersAsync(
                Domain.Enums.TransferDirection.Download,
                request.MaxConcurrentDownloads,
                TrimTimeout,
                cancellationToken));
        }

        // No limit was lowered, so there is nothing to wait for.
        if (trimTasks.Count == 0)
        {
            return;
        }

        // Waits for both trims at once; an exception from either one is rethrown here.
        var trimResults = await Task.WhenAll(trimTasks);
        // Only results that report timed-out transfers are logged; fully successful trims produce
        // no output.
        foreach (var result in trimResults.Where(result => result.TimedOutCount > 0))
        {
            logger.LogWarning(
                "Timed out waiting for {Count} transfers to requeue after reducing concurrency: {TransferIds}",
                result.TimedOutCount,
                string.Join(", ", result.TimedOutTransferIds));
        }
    }
}
