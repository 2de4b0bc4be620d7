/*
 * Background worker that sends a CreateWatchCiFoldersCommand through IMediator on each job run. A
 * new async DI scope is created per run and disposed when the job ends, so scoped services never
 * carry state between runs. The stopping token is passed to the command for cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Application.Users;
using Application.WatchFolders.Commands.Upload;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers.WatchFolders;

public class CreateWatchCiFoldersWorker : WorkerBase<CreateWatchCiFoldersWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;

    public CreateWatchCiFoldersWorker(
        IServiceScopeFactory scopeFactory,
        ICurrentUser user,
        ILogger<CreateWatchCiFoldersWorker> logger)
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

        var cmd = new CreateWatchCiFoldersCommand();

        await mediator.Send(cmd, stoppingToken);
    }
}
