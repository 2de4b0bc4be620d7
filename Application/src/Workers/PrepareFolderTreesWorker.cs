/*
 * Runs the download folder service's PrepareFolderTreeAsync once per job in a freshly created DI
 * scope, pausing between runs for PrepareDownloadsIntervalMs from app configuration. It matches
 * the download URL worker except for the service method it calls and the setting it reads.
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

public class PrepareFolderTreesWorker : WorkerBase<PrepareFolderTreesWorker>
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAppConfig _appConfig;

    public PrepareFolderTreesWorker(IServiceScopeFactory scopeFactory,
                                    IAppConfig appConfig,
                                    ILogger<PrepareFolderTreesWorker> logger,
                                    ICurrentUser user) : base(user, logger, true)
    {
        _scopeFactory = scopeFactory;
        _appConfig = appConfig;
    }

    protected override async Task ProcessJobAsync(CancellationToken cancellationToken)
    {
        // A scope per run means the service and its scoped dependencies are created anew and
        // disposed when this method returns or throws.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var downloadFolderService = scope.ServiceProvider.GetRequiredService<IDownloadFolderService>();

        await downloadFolderService.PrepareFolderTreeAsync(cancellationToken);
    }

    /// <summary>
    /// Read on every call through Current, so the value reflects the configuration at that time.
    /// </summary>
    protected override int GetIntervalDelay() => _appConfig.Current.PrepareDownloadsIntervalMs;
}
