/*
 * Every 100 ms, while auto-adjust is on and the shared task pool has work, asks the bandit for a
 * connection count and applies it as the pool's new target. It passes the current count and 300,
 * the same first value the pool is built with. The bandit is consulted only once the pool has
 * reached its present target, and a choice equal to that target is not reapplied.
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

internal class UploadOptimizerWorker : BackgroundService
{
    private ITaskPool taskPool;
    private IUploadOptimizerBandit optimizer;
    private UploaderConfiguration config;
    private ILogger<CiUploader> logger;

    public UploadOptimizerWorker([FromKeyedServices("CiUploaderTaskPool")] ITaskPool taskPool, IUploadOptimizerBandit optimizer, UploaderConfiguration configuration, ILogger<CiUploader> logger)
    {
        this.taskPool = taskPool;
        this.optimizer = optimizer;
        config = configuration;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), stoppingToken);

                // Reread every tick from the configuration singleton, so toggling
                // AutoAdjustConnections on that object takes effect within about 100 ms.
                if (!config.AutoAdjustConnections)
                {
                    continue;
                }

                // CHECK PROGRESS AND ADJUST CONCURRENCY:
                int totalTasks = taskPool.TotalTasks;
                if (totalTasks == 0)
                {
                    continue;
                }

                int targetRunningTasks = taskPool.TargetRunningTasks;
                int runningTasks = taskPool.RunningTasks;

                // While the pool is still ramping toward the last target, the loop just polls
                // again, so the bandit is asked only after the previous change has taken hold.
                if (runningTasks != targetRunningTasks)
                {
                    continue;
                }

                // pick action from Bandit
                int action = optimizer.GetBestArm(runningTasks, 300);

                // do nothing
                if (action == targetRunningTasks)
                {
                    // Picking the current count is a no-op, so the pool is not told to re-set an
                    // unchanged target.
                    continue;
                }

                // set target running tasks
                taskPool.SetTargetConnections(action);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown cancels Task.Delay; the exception is swallowed so ExecuteAsync completes
            // normally.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"{nameof(UploadOptimizerWorker)}.{nameof(ExecuteAsync)} canceled");
            }
        }
    }
}
