using Downloader.Services;
using Microsoft.Extensions.DependencyInjection;
using Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Downloader;

/// <summary>
/// Represents a background worker responsible for periodically printing downloader statistics,
/// including task pool usage, bandwidth, and optimizer information.
/// </summary>
/// <param name="taskPool">The task pool used for managing download tasks.</param>
/// <param name="globalBandwidth">The bandwidth manager responsible for enforcing global network limits.</param>
/// <param name="optimizerBandit">The optimizer that fine-tunes task pool performance based on current network conditions.</param>
/// <param name="logger">The logger instance used to report performance metrics.</param>
internal class PrintDownloaderStatsWorker(
    [FromKeyedServices("CiDownloaderTaskPool")]
    ITaskPool taskPool,
    [FromKeyedServices("CiDownloaderBandwidth")]
    IBandwidth globalBandwidth,
    IDownloadOptimizerBandit optimizerBandit,
    ILogger<CiDownloader> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Delay for 1 second before printing each status update
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

                // Retrieve current task and bandwidth statistics
                var allTasks = taskPool.TotalTasks;
                if (allTasks == 0) continue;

                var targetRunningTasks = taskPool.TargetRunningTasks;
                var runningTasks = taskPool.RunningTasks;
                var currentSpeed = globalBandwidth.Speed * 8 / 1024 / 1024; // Convert to Mbps
                var maxSpeed = globalBandwidth.MaxSpeed * 8 / 1024 / 1024; // Convert to Mbps
                var averageSpeed = globalBandwidth.AverageSpeed * 8 / 1024 / 1024; // Convert to Mbps

                // Log formatted network and optimizer metrics
                logger.LogInformation(
                    $"Downloader - " +
                    $"Tasks: {allTasks,3} | " +
                    $"Current: {runningTasks,3} | " +
                    $"Target: {targetRunningTasks,3} | " +
                    $"Speed: {currentSpeed,6:F2} Mbps | " +
                    $"Max: {maxSpeed,6:F2} Mbps | " +
                    $"Avg: {averageSpeed,6:F2} Mbps | " +
                    $"E: {optimizerBandit.Epsilon,6:F4}");
            }
        }
        catch (OperationCanceledException oce)
        {
            if (logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug(oce, $"{nameof(PrintDownloaderStatsWorker)}.{nameof(ExecuteAsync)} canceled");
        }
    }
}
