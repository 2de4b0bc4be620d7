/*
 * Background worker that sends a ReconcileWatchFoldersCommand through IMediator on each job run. A
 * new async DI scope is created per run and disposed when the job ends, so scoped services never
 * carry state between runs. The stopping token is passed on so shutdown can cancel reconciliation.
 */
using System.Threading;
using System.Threading.Tasks;
using Application.Users;
using Application.WatchFolders.Commands;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers.WatchFolders;

public class ReconcileWatchFoldersWorker : WorkerBase<ReconcileWatchFoldersWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ReconcileWatchFoldersWorker(
        IServiceScopeFactory scopeFactory,
        ICurrentUser user,
        ILogger<ReconcileWatchFoldersWorker> logger)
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
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        await mediator.Send(new ReconcileWatchFoldersCommand(), stoppingToken);
    }
}
