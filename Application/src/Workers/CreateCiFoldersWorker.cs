/*
 * Sends CreateCiFoldersCommand through MediatR on a short repeating interval. Each run of the base
 * worker opens its own DI scope, resolves the mediator there and sends one command with the
 * stopping token.
 */
using Application.Services;
using Application.Uploads.Commands;
using Application.Users;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class CreateCiFoldersWorker : WorkerBase<CreateCiFoldersWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;
    public CreateCiFoldersWorker(
        IServiceScopeFactory scopeFactory,
        IAppConfig appConfig,
        ILogger<CreateCiFoldersWorker> logger,
        ICurrentUser user
        ) : base(user, logger, true)
    {
        _scopeFactory = scopeFactory;
    }

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        // The scope is created and disposed within each run, so the handler's scoped dependencies
        // are not shared between runs.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        await mediator.Send(new CreateCiFoldersCommand(), stoppingToken);
    }
    protected override int GetIntervalDelay()
    {
        return 1000;
    }

}
