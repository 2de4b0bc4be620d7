/*
 * Periodically flushes buffered transfer parts. Each cycle, while the base loop finds a current
 * user, it opens a fresh async service scope, resolves the part manager, and flushes its buffer.
 * It then waits the configured interval plus up to 99 ms of jitter before the next cycle.
 */
using Application.Services;
using Application.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

/// <summary>
/// Background worker for saving file parts
/// </summary>
public class SaveFilePartsWorker : WorkerBase<SaveFilePartsWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAppConfig _appConfig;

    public SaveFilePartsWorker(
        IServiceScopeFactory scopeFactory,
        ICurrentUser user,
        IAppConfig config,
        ILogger<SaveFilePartsWorker> logger) : base(user, logger, addJitter: true)
    {
        _scopeFactory = scopeFactory;
        _appConfig = config;
    }

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        // The scope is disposed when the method returns, so scoped services live only for a single
        // flush.
        await using var scope = _scopeFactory.CreateAsyncScope();

        var transferPartManager = scope.ServiceProvider.GetRequiredService<ITransferPartManager>();
        await transferPartManager.FlushBufferAsync(stoppingToken);
    }

    protected override int GetIntervalDelay()
    {
        // The interval is read again every cycle, so a changed config value takes effect on the
        // next wait.
        return _appConfig.Current.SaveFilePartsWorkerIntervalMs;
    }
}
