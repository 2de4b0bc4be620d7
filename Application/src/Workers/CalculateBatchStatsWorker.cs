/*
 * Periodically calls IBatchStatsService.CalculateBatchStatsAsync, resolving the service from a new
 * scope on each run, at an interval taken from app configuration.
 */
using Application.Services;
using Application.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class CalculateBatchStatsWorker(IServiceScopeFactory serviceScopeFactory, ICurrentUser user, IAppConfig appConfig, ILogger<CalculateBatchStatsWorker> logger) : WorkerBase<CalculateBatchStatsWorker>(user, logger)
{
    protected override int GetIntervalDelay()
    {
        // The interval is read from appConfig.Current on every call rather than stored when the
        // worker is constructed.
        return appConfig.Current.CalculateBatchStatsWorkerIntervalMs;
    }

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        // The scope and its scoped services are disposed at the end of each run.
        await using var scope = serviceScopeFactory.CreateAsyncScope();
        var batchInfoService = scope.ServiceProvider.GetRequiredService<IBatchStatsService>();
        await batchInfoService.CalculateBatchStatsAsync(stoppingToken);
    }
}
