/*
 * Hashes completed files by sending a HashCompletedFilesCommand through MediatR on each run,
 * passing the configured worker count. The interval is read from config.Current on every call, so
 * a changed setting applies without rebuilding the worker.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Uploads.Commands;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class FileHashWorker(
    IServiceScopeFactory scopeFactory,
    Users.ICurrentUser user,
    IChecksumService checksumService,
    IAppConfig config,
    ILogger<FileHashWorker> logger) : WorkerBase<FileHashWorker>(user, logger, true)
{
    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        // A new scope per run means the mediator and anything scoped it resolves are disposed when
        // the run ends.
        await using var scope = scopeFactory.CreateAsyncScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        await mediator.Send(new HashCompletedFilesCommand(config.Current.FileHashWorkerCount), stoppingToken);
    }

    protected override int GetIntervalDelay()
    {
        return config.Current.FileHashWorkerIntervalMs;
    }
}
