/*
 * Runs the check-storage-and-resume-transfers service on a fixed schedule through WorkerBase. Each
 * run opens a fresh DI scope, resolves the service from it and has it process its next batch.
 */
using Application.Services;
using Application.Users;
using Domain.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class CheckStorageAndResumeTransfersWorker : WorkerBase<CheckStorageAndResumeTransfersWorker>
{
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public CheckStorageAndResumeTransfersWorker(
        IServiceScopeFactory serviceScopeFactory,
        ICurrentUser currentUser,
        ILogger<CheckStorageAndResumeTransfersWorker> logger
    )
        : base(currentUser, logger, true)
    {
        _serviceScopeFactory = serviceScopeFactory;
    }

    protected override int GetIntervalDelay()
        => 30_000;

    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        // A new scope for each run keeps scoped services from carrying over between runs, and
        // await using disposes them when the run ends, even if it throws.
        await using var scope = _serviceScopeFactory.CreateAsyncScope();

        var scheduler = scope.ServiceProvider
            .GetRequiredService<ICheckStorageAndResumeTransfersService>();

        await scheduler.ProcessNextBatchAsync(stoppingToken);
    }
}
