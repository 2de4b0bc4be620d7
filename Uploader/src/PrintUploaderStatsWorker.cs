/*
 * Logs a one-line summary of the shared task pool, bandwidth meter and bandit once per second. The
 * summary covers task counts, current, peak and average speed, and the bandit's epsilon. Nothing
 * is logged while the pool holds no tasks, so an idle uploader stays quiet.
 */
using Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks.Dataflow;
using Uploader.Helpers;

namespace Uploader;

internal class PrintUploaderStatsWorker : BackgroundService
{
    private ITaskPool taskPool;
    private IBandwidth globalBandwidth;
    private IUploadOptimizerBandit optimizer;
    private ILogger<CiUploader> logger;

    public PrintUploaderStatsWorker([FromKeyedServices("CiUploaderTaskPool")] ITaskPool taskPool, [FromKeyedServices("CiUploaderBandwidth")] IBandwidth globalBandwidth, IUploadOptimizerBandit optimizer, ILogger<CiUploader> logger)
    {
        this.taskPool = taskPool;
        this.globalBandwidth = globalBandwidth;
        this.optimizer = optimizer;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Task.Delay throws OperationCanceledException when the host stops, which exits the
            // loop through the catch below.
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

                int totalTasks = taskPool.TotalTasks;
                if (totalTasks == 0)
                {
                    continue;
                }

                int targetRunningTasks = taskPool.TargetRunningTasks;
                int runningTasks = taskPool.RunningTasks;

                // Multiplying by 8 and dividing by 1024 twice turns a bytes-per-second figure into
                // megabits per second using binary units. Long division truncates at each step:
                // 3,000,000 becomes 24,000,000, then 23437, then 22, which F2 prints as 22.00.
                long speed = globalBandwidth.Speed * 8 / 1024 / 1024;
                long maxSpeed = globalBandwidth.MaxSpeed * 8 / 1024 / 1024;
                long averageSpeed = globalBandwidth.AverageSpeed * 8 / 1024 / 1024;
                logger.LogInformation(
                    $"Optimizer - " +
                    $"Tasks: {totalTasks,3} | " +
                    $"Current: {runningTasks,3} | " +
                    $"Target: {targetRunningTasks,3} | " +
                    $"Speed: {speed,6:F2} Mbps | " +
                    $"Max: {maxSpeed,6:F2} Mbps | " +
                    $"Avg: {averageSpeed,6:F2} Mbps | " +
                    $"E: {optimizer.Epsilon,6:F4}"
                );
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the normal way this loop ends, so it is swallowed and logged only at
            // Debug.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"{nameof(PrintUploaderStatsWorker)}.{nameof(ExecuteAsync)} canceled");
            }
        }
    }
}
