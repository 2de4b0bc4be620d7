/*
 * Periodically scans download folders. Each cycle the base loop runs ten scans at once, each in
 * its own service scope, and waits for all of them to finish before delaying for the configured
 * interval plus jitter. A failing scan is logged by the base class and does not stop the others.
 */
using Application.Downloads.Services;
using Application.Services;
using Application.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

/// <summary>
/// Background worker for initializing and scanning download folders
/// </summary>
public class ScanFoldersWorker : WorkerBase<ScanFoldersWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAppConfig _appConfig;

    public ScanFoldersWorker(
        IServiceScopeFactory scopeFactory,
        IAppConfig appConfig,
        ILogger<ScanFoldersWorker> logger,
        ICurrentUser user) : base(user, logger, addJitter: true)
    {
        _scopeFactory = scopeFactory;
        _appConfig = appConfig;
    }

    protected override async Task ProcessJobAsync(CancellationToken cancellationToken)
    {
        // Each concurrent run gets its own scope, so the ten scans never share scoped services
        // such as a database context.
        await using var scope = _scopeFactory.CreateAsyncScope();

        var downloadFolderService = scope.ServiceProvider.GetRequiredService<IDownloadFolderService>();
        await downloadFolderService.ScanFolderAsync(cancellationToken);
    }

    protected override int GetIntervalDelay()
    {
        return _appConfig.Current.ScanFoldersIntervalMs;
    }

    /// <summary>
    /// The base loop starts this many ProcessJobAsync calls per cycle and awaits them all.
    /// </summary>
    protected override int GetConcurrency()
    {
        return 10;
    }
}
