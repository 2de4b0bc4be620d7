/*
 * Background worker that, on each run, opens a new service scope and sends
 * ProcessLocalFsEventsCommand through MediatR; WorkerBase decides when runs happen, using the 1000
 * from GetIntervalDelay and jitter.
 */
using Application.WatchFolders.Commands.Upload.Events;
using Application.Workers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MediatR;
using Application.Users;

namespace Application.WatchFolders.Workers;

public class ProcessLocalFsEventsWorker : WorkerBase<ProcessLocalFsEventsWorker>
{
    public ProcessLocalFsEventsWorker(IServiceScopeFactory scopeFactory, ICurrentUser user, ILogger<ProcessLocalFsEventsWorker> logger)
        : base(user, logger, addJitter: true)
    {
        _scopeFactory = scopeFactory;
    }

    protected override int GetIntervalDelay() => 1000;

    private readonly IServiceScopeFactory _scopeFactory;

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        // The scope and everything resolved in it are disposed after each run.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var mediatr= scope.ServiceProvider.GetRequiredService<IMediator>();
        await mediatr.Send(new ProcessLocalFsEventsCommand(), stoppingToken);
    }
}
