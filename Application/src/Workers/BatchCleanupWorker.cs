/*
 * Runs batch cleanup every 5000 ms, with jitter enabled in the base worker, calling
 * IBatchCleanupService.CleanupNextBatchAsync once per run.
 */
using Application.Services;
using Application.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class BatchCleanupWorker(IServiceScopeFactory scopeFactory, ICurrentUser user, ILogger<BatchCleanupWorker> logger) : WorkerBase<BatchCleanupWorker>(user, logger, addJitter: true)
{
    protected override int GetIntervalDelay()
    {
        return 5000;
    }

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        // A fresh scope per run gives each job its own scoped services, which are disposed when
        // the run ends.
        await using var scope = scopeFactory.CreateAsyncScope();
        var batchService = scope.ServiceProvider.GetRequiredService<IBatchCleanupService>();
        await batchService.CleanupNextBatchAsync(stoppingToken);
    }
}
