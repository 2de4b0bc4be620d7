/*
 * A background worker that, on each run, sends CreateCiAssetsCommand through a mediator resolved
 * from a fresh async scope. It waits the interval from the current config between runs.
 */
using Application.Uploads.Commands;

namespace Application.Uploads.Workers;

public class CreateAssetsForUploadWorker(
    IServiceScopeFactory scopeFactory,
    IAppConfig appConfig,
    ILogger<CreateAssetsForUploadWorker> logger,
    ICurrentUser user
) : WorkerBase<CreateAssetsForUploadWorker>(user, logger, true)
{
    protected override async Task ProcessJobAsync(CancellationToken cancellationToken)
    {
        // Each run gets its own scope, so scoped services behind the command are not shared
        // between runs.
        await using var scope = scopeFactory.CreateAsyncScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        await sender.Send(new CreateCiAssetsCommand(), cancellationToken);
    }

    protected override int GetIntervalDelay()
    {
        return appConfig.Current.CreateAssetsForUploadIntervalMs;
    }

    protected override int GetConcurrency()
    {
        // Fixed at one, so runs of this job never overlap.
        return 1;
    }
}
