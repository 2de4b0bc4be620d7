/*
 * Background worker that sends a ScanCiWatchFoldersCommand through MediatR's ISender on each job
 * run. A new async DI scope is created per run and disposed when the job ends, so scoped services
 * never carry state between runs. The stopping token is passed on so shutdown can cancel the scan.
 */
using System.Threading;
using System.Threading.Tasks;
using Application.Users;
using Application.WatchFolders.Commands.Download;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers.WatchFolders;

public class ScanCiWatchFoldersWorker : WorkerBase<ScanCiWatchFoldersWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ScanCiWatchFoldersWorker(
        IServiceScopeFactory scopeFactory,
        ICurrentUser user,
        ILogger<ScanCiWatchFoldersWorker> logger)
        : base(user, logger, addJitter: true)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Interval value of 1000 read by the base class, which was also told to add jitter.
    /// </summary>
    protected override int GetIntervalDelay() => 1000;

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        await sender.Send(new ScanCiWatchFoldersCommand(), stoppingToken);
    }
}
