/*
 * Background worker that sends a CaptureCiApiEventsCommand through MediatR's ISender on each job
 * run. A new async DI scope is created per run and disposed when the job ends, so scoped services
 * resolved for the command never outlive one run. The stopping token is passed on so shutdown can
 * cancel the command.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Application.Users;
using Application.WatchFolders.Commands.Download.Events;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers.WatchFolders;

public class CaptureCiEventsWorker : WorkerBase<CaptureCiEventsWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;

    public CaptureCiEventsWorker(
        ICurrentUser user,
        IServiceScopeFactory scopeFactory,
        ILogger<CaptureCiEventsWorker> logger)
        : base(user, logger, addJitter: true)
    {
        _scopeFactory = scopeFactory;
    }

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();

        await sender.Send(new CaptureCiApiEventsCommand(), stoppingToken);
    }

    /// <summary>
    /// Interval value of 1000 read by the base class, which was also told to add jitter.
    /// </summary>
    protected override int GetIntervalDelay() => 1000;
}
