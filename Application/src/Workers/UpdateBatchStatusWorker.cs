/*
 * Periodically recalculates batch statuses. Each cycle, while a current user exists, it resolves
 * the batch status service from a new async scope and runs one update, then waits the configured
 * interval plus up to 99 ms of jitter. A failing update is logged by the base class and the loop
 * continues.
 */
using Application.Services;
using Application.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class UpdateBatchStatusWorker : WorkerBase<UpdateBatchStatusWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAppConfig _appConfig;

    public UpdateBatchStatusWorker(
        IServiceScopeFactory scopeFactory,
        IAppConfig appConfig,
        ILogger<UpdateBatchStatusWorker> logger,
        ICurrentUser user) : base(user, logger, addJitter: true)
    {
        _scopeFactory = scopeFactory;
        _appConfig = appConfig;
    }

    protected override async Task ProcessJobAsync(CancellationToken cancellationToken)
    {
        // A fresh scope per cycle keeps scoped services from outliving a single update.
        await using var scope = _scopeFactory.CreateAsyncScope();

        var batchStatusService = scope.ServiceProvider.GetRequiredService<IBatchStatusService>();
        await batchStatusService.UpdateBatchStatusesAsync(cancellationToken);
    }

    protected override int GetIntervalDelay()
    {
        // Read on every cycle, so interval changes apply on the next wait.
        return _appConfig.Current.UpdateBatchStatusWorkerIntervalMs;
    }
}
