using Downloader.Services;
using Microsoft.Extensions.DependencyInjection;
using Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Downloader;

/// <summary>
/// Represents a background worker that optimizes the connection limit of a task pool
/// based on the current download throughput using a multi-armed bandit model.
/// </summary>
/// <param name="taskPool">The task pool managing concurrent connections.</param>
/// <param name="optimizerBandit">The bandit instance that selects optimal connection counts.</param>
/// <param name="configuration">The downloader configuration controlling whether auto-adjustment is enabled.</param>
/// <param name="logger">Logger for diagnostic output.</param>
internal class DownloadOptimizerWorker(
    [FromKeyedServices("CiDownloaderTaskPool")]
    ITaskPool taskPool,
    IDownloadOptimizerBandit optimizerBandit,
    DownloaderConfiguration configuration,
    ILogger<CiDownloader> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Check if connection adjustments are enabled
                await Task.Delay(TimeSpan.FromMilliseconds(100), stoppingToken);

                if (configuration.AutoAdjustConnections)
                {
                    // Get the current state of the task pool
                    var allTasks = taskPool.TotalTasks;
                    if (allTasks == 0) continue;

                    var targetRunningTasks = taskPool.TargetRunningTasks;
                    var runningTasks = taskPool.RunningTasks;

                    // Apply optimization only when running tasks match the target
                    if (runningTasks == targetRunningTasks)
                    {
                        // Get the best recommended number of connections from the optimizer
                        var best = optimizerBandit.GetBestArm(targetRunningTasks);
                        if (best != targetRunningTasks)
                        {
                            if (logger.IsEnabled(LogLevel.Debug))
                                logger.LogDebug(
                                        "Optimizer - " +
                                        $"Tasks: {allTasks,3} | " +
                                        $"Current: {runningTasks,3} | " +
                                        $"Target: {targetRunningTasks,3} | " +
                                        $"Best: {best,3} | " +
                                        $"E: {optimizerBandit.Epsilon,6:F4}");

                            // Adjust the connection limit of the task pool accordingly
                            taskPool.SetTargetConnections(best);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException oce)
        {
            if (logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug(oce, $"{nameof(DownloadOptimizerWorker)}.{nameof(ExecuteAsync)} canceled");
        }
    }
}
