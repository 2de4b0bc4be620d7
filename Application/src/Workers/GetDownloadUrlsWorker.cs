/*
 * Periodically resolves the download folder service from a fresh DI scope and awaits its
 * GetAssetDownloadUrls, with the pause between runs taken from app configuration. ProcessJobAsync
 * and GetIntervalDelay are overrides that WorkerBase calls, and the worker keeps no state between
 * runs beyond its two injected dependencies.
 */
using Application.Downloads;
using Application.Downloads.Services;
using Application.Services;
using Application.Users;
using Application.Workers;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Workers;

public class GetDownloadUrlsWorker : WorkerBase<GetDownloadUrlsWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAppConfig _appConfig;

    public GetDownloadUrlsWorker(IServiceScopeFactory scopeFactory,
                                 IAppConfig appConfig,
                                 ILogger<GetDownloadUrlsWorker> logger,
                                 ICurrentUser user) : base(user, logger, true)
    {
        _scopeFactory = scopeFactory;
        _appConfig = appConfig;
    }

    protected override async Task ProcessJobAsync(CancellationToken cancellationToken)
    {
        // A new async scope per run gives the service its own scoped dependencies, which are
        // disposed when the method returns, including after an exception or cancellation.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var downloadFolderService = scope.ServiceProvider.GetRequiredService<IDownloadFolderService>();

        await downloadFolderService.GetAssetDownloadUrls(cancellationToken);
    }

    /// <summary>
    /// Reads Current on every call instead of caching it in the constructor, so it returns whatever
    /// configuration Current holds at that moment.
    /// </summary>
    protected override int GetIntervalDelay() => _appConfig.Current.GetDownloadUrlsIntervalMs;
}
