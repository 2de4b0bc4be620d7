using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Application.Common.Behaviours;
using Application.Downloads;
using Application.Downloads.Clients;
using Application.Downloads.Services;
using Application.Services;
using Application.Uploads;
using Application.Uploads.Services;
using Application.WatchFolders.Helpers;
using Application.WatchFolders.Services;
using Application.WatchFolders.Workers;
using Application.Workers;
using CiApi;
using Common;
using MediatR.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Uploader;
 
namespace Application;
 
public static class DependencyInjection
{
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // MediatR runs the request pre-processor first, then the pipeline behaviours in
        // registration order, outermost first: unhandled-exception, then validation, then
        // performance.
        services.AddMediatR(configuration =>
        {
            configuration.RegisterServicesFromAssemblyContaining<IApplicationRequest>();
            configuration.AddRequestPreProcessor(
                typeof(IRequestPreProcessor<>),
                typeof(LoggingBehaviour<>),
                ServiceLifetime.Transient
            );
            // Registered first so it wraps the later behaviours and sees any exception thrown by
            // validation or the handler.
            configuration.AddBehavior(typeof(MediatR.IPipelineBehavior<,>), typeof(UnhandledExceptionBehaviour<,>), ServiceLifetime.Transient);
            // Validation runs inside the exception wrapper, so a validation failure still passes
            // through it.
            configuration.AddBehavior(typeof(MediatR.IPipelineBehavior<,>), typeof(ValidationBehaviour<,>), ServiceLifetime.Transient);
            // Innermost, so the timing covers only the handler and not validation.
            configuration.AddBehavior(typeof(MediatR.IPipelineBehavior<,>), typeof(PerformanceBehaviour<,>), ServiceLifetime.Transient);
        });

        // The key is read once when the singleton is first resolved; changing the environment
        // variable afterwards has no effect until restart.
        services.AddSingleton<EncryptionService>(provider =>
        {
            IEnvironmentService environmentService = provider.GetRequiredService<IEnvironmentService>();
            // The value may be null if the variable is unset; it is passed through unchanged to
            // the constructor.
            string symmetricKey = environmentService.GetEnvironmentVariable(EnvironmentVariableNames.SymmetricKey);

            IHostEnvironment hostEnvironment = provider.GetRequiredService<IHostEnvironment>();
            return new EncryptionService(symmetricKey, hostEnvironment);
        });
 
        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddCiApi(this IServiceCollection services)
    {
        services.AddCiApiClient((_, configuration) =>
        {
            // The environment variable takes precedence; the literal URL is used only when the
            // variable is unset.
            configuration.BaseUrl = Environment.GetEnvironmentVariable(EnvironmentVariableNames.CiApiBaseUrl) ?? "https://api.ci.example.com";
        });

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddApplicationFileSystemAbstractions(this IServiceCollection services)
    {
        // One real file system instance is shared for the process lifetime behind the abstraction,
        // so tests can substitute it.
        services.AddSingleton<IFileSystemService>(provider =>
        {
            var logger = provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FileSystemService>>();
            var fileSystem = new FileSystem();
            return new FileSystemService(fileSystem, logger);
        });

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Used by AddUploader services module")]
    public static IServiceCollection AddApplicationUploaderServices(this IServiceCollection services)
    {
        services.AddSingleton<UnauthorizedResponseHandler>(provider =>
        {
            var credentialsService = provider.GetRequiredService<IAccessTokenAccessor>();
            var tokenRefreshService = provider.GetRequiredService<ITokenRefreshService>();
            var logger = provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UnauthorizedResponseHandler>>();
            // Allows at most three refresh-and-retry attempts on an unauthorized response; no
            // paths are excluded from the handling.
            return new UnauthorizedResponseHandler(credentialsService, tokenRefreshService, maxRetries: 3, logger, bypassPaths: null);
        });
 
        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddApplicationTaskPools(this IServiceCollection services)
    {
        // Poller and watcher get separate keyed pools, so saturation of one cannot starve the
        // other.
        services.AddKeyedSingleton<ITaskPool>(WorkerPoolKeys.FilePoller, (_, _) =>
        {
            // LIFO scheduling runs the newest queued work first.
            return new TaskPool(300, 300, TaskPoolSchedulingMode.Lifo);
        });

        services.AddKeyedSingleton<ITaskPool>(WorkerPoolKeys.FileWatcher, (_, _) =>
        {
            return new TaskPool(300, 300, TaskPoolSchedulingMode.Lifo);
        });

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddApplicationUploaderClients(this IServiceCollection services)
    {
        services.AddSingleton<Uploader.UploaderConfiguration>(provider =>
        {
            IEnvironmentService environmentService = provider.GetRequiredService<IEnvironmentService>();
            // Both URLs may be null here and are stored as is; the configuration does no
            // defaulting.
            string? ioApiBaseUrl = environmentService.GetEnvironmentVariable(EnvironmentVariableNames.IoApiBaseUrl);
            string? ciApiBaseUrl = environmentService.GetEnvironmentVariable(EnvironmentVariableNames.CiApiBaseUrl);
            return new Uploader.UploaderConfiguration
            {
                CiApiBaseUrl = ciApiBaseUrl,
                IoApiBaseUrl = ioApiBaseUrl
            };
        });

        services.AddSingleton<IIoApiClient, IoApiClient>();

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddUploadManager(this IServiceCollection services)
    {
        // Every manager and buffer is a singleton, so they share state across all hosted workers
        // and must be thread-safe.
        services.AddSingleton<IDriveMonitorRegistry, DriveMonitorRegistry>();
        services.AddSingleton<IFileCollisionHelper, FileCollisionHelper>();
        services.AddSingleton<IS3MultipartUploadService, S3MultipartUploadService>();
        services.AddSingleton<ISleepPreventionService, SleepPreventionService>();
        services.AddSingleton<IChecksumService, ChecksumService>();
        services.AddSingleton<ISaveTransferStateBuffer, SaveTransferStateBuffer>();
        services.AddSingleton<ITransferPartManager, TransferPartManager>();
        services.AddSingleton<IUploadManager, UploadManager>();
        services.AddSingleton<IDownloadManager, DownloadManager>();
        services.AddSingleton<IAwsCredentialCache, AwsCredentialCache>();
        // Hosted services start in registration order, so storage checks and transfer resumption
        // begin before the upload and download workers.
        services.AddHostedService<CheckStorageAndResumeTransfersService>();
        services.AddHostedService<UploadManagerWorker>();
        services.AddHostedService<DownloadManagerWorker>();
        services.AddHostedService<TransferPartCleanupWorker>();
        services.AddHostedService<BatchStatsWorker>();
        services.AddHostedService<BatchStatusService>();
        services.AddHostedService<SaveTransfersPeriodicWorker>();
        services.AddHostedService<BatchCleanupService>();

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddWatchFolders(this IServiceCollection services)
    {
        // Watch-folder services are singletons shared with the hosted worker below.
        services.AddSingleton<IDownloadFolderService, DownloadFolderService>();
        services.AddSingleton<IFileSystemEventBuffer, FileSystemEventBuffer>();
        services.AddSingleton<IWatchAuditEntryBuffer, WatchAuditEntryBuffer>();
        services.AddSingleton<IFolderWatcher, FolderWatcher>();
        services.AddSingleton<ILocalFolderScanService, LocalFolderScanService>();
        services.AddHostedService<WatchFoldersWorker>();

        return services;
    }
}
