/*
 * A background worker that, on each run, resolves the local folder scan service from a fresh async
 * scope and asks it to scan the next folder.
 */
using Application.Uploads.Services;

namespace Application.Uploads.Workers;

public class ScanFolderForUploadWorker(
    IServiceScopeFactory scopeFactory,
    IAppConfig appConfig,
    ILogger<ScanFolderForUploadWorker> logger,
    ICurrentUser user
) : WorkerBase<ScanFolderForUploadWorker>(user, logger, true)
{
    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var localFolderScanService = scope.ServiceProvider.GetRequiredService<ILocalFolderScanService>();
        await localFolderScanService.ScanNextFolderAsync(stoppingToken);
    }

    /// <summary>
    /// Read from appConfig.Current at call time rather than cached. With no GetConcurrency
    /// override, the base worker's default applies.
    /// </summary>
    protected override int GetIntervalDelay()
    {
        return appConfig.Current.ScanFoldersIntervalMs;
    }
}
