/*
 * Registers the whole Application layer in the service container: core singletons, AutoMapper
 * profiles and FluentValidation validators from this assembly, then a fixed chain of module
 * methods. The chain adds MediatR with its pipeline, the Ci API client, the file system wrapper,
 * the unauthorized-response handler, two keyed task pools, the uploader and downloader clients,
 * the transfer services with their background workers, and the watch-folder services and workers.
 * Each module method returns the same collection, so the calls chain. Hosted services start in the
 * order they are registered, so the order of the chain and of the AddHostedService calls decides
 * which workers start first.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Application.Common.Behaviours;
using Application.Downloads;
using Application.Downloads.Services;
using Application.Services;
using Application.Uploads;
using Application.Uploads.Services;
using Application.Uploads.Workers;
using Application.WatchFolders.Helpers;
using Application.WatchFolders.Services;
using Application.WatchFolders.Workers;
using Application.Workers;
using Application.Workers.WatchFolders;
using CiApi;
using Common;
using Downloader;
using FluentValidation;
using MediatR.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Uploader;
 
namespace Application;
 
public static class DependencyInjection
{
    /// <summary>
    /// The one entry that registers the Application: its pieces below and the services that they
    /// take.
    /// </summary>
    public static IServiceCollection AddCiTransferApplication(this IServiceCollection services)
    {
        // A singleton is one instance for the whole container, shared by every scope and every
        // background worker that takes it.
        services.AddSingleton<IEnvironmentService, EnvironmentService>();
        services.AddSingleton<IRequestTypeMapper, RequestTypeMapper>();
        services.AddSingleton<ICurrentUser, CurrentUser>();
        services.AddSingleton<ICredentialsService, ApplicationCredentialsService>();
        services.AddSingleton<ITokenRefreshService, TokenRefreshService>();
        services.AddSingleton<IAppConfig, AppConfig>();
        services.AddSingleton<ITransferTracker, TransferTracker>();
        // ApplicationInitializer is scoped, so whoever runs it must create a scope first;
        // resolving it from the root provider throws when scope validation is enabled.
        services.AddScoped<ApplicationInitializer>();
        // Scans this assembly for AutoMapper profiles; the empty callback adds no further
        // configuration.
        services.AddAutoMapper(_ => { }, typeof(DependencyInjection).Assembly);
        // Registers every FluentValidation validator found in this assembly.
        services.AddValidatorsFromAssembly(typeof(DependencyInjection).Assembly);

        // Order matters for hosted services: the workers added by AddUploadManager are registered,
        // and so started, before those added by AddWatchFolders.
        return services
            .AddApplication()
            .AddCiApi()
            .AddApplicationFileSystemAbstractions()
            .AddApplicationUploaderServices()
            .AddApplicationTaskPools()
            .AddApplicationUploaderClients()
            .AddCiDownloader()
            .AddUploadManager()
            .AddWatchFolders();
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // Handlers are found by scanning the assembly that contains IApplicationRequest.
        services.AddMediatR(configuration =>
        {
            configuration.RegisterServicesFromAssemblyContaining<IApplicationRequest>();
            // LoggingBehaviour is registered as an open-generic request pre-processor, so it
            // applies to each request type and runs before the handler.
            configuration.AddRequestPreProcessor(
                typeof(IRequestPreProcessor<>),
                typeof(LoggingBehaviour<>),
                ServiceLifetime.Transient
            );
            // MediatR wraps behaviours in registration order with the first one outermost:
            // UnhandledExceptionBehaviour surrounds ValidationBehaviour, which surrounds
            // PerformanceBehaviour, which surrounds the handler. Reordering these three lines
            // changes which behaviour sees exceptions and what the timing covers.
            configuration.AddBehavior(typeof(MediatR.IPipelineBehavior<,>), typeof(UnhandledExceptionBehaviour<,>), ServiceLifetime.Transient);
            configuration.AddBehavior(typeof(MediatR.IPipelineBehavior<,>), typeof(ValidationBehaviour<,>), ServiceLifetime.Transient);
            configuration.AddBehavior(typeof(MediatR.IPipelineBehavior<,>), typeof(PerformanceBehaviour<,>), ServiceLifetime.Transient);
        });

        // Built by a factory, so the key is read from the environment when the service is first
        // resolved, not when it is registered; the host environment is passed alongside it.
        services.AddSingleton<IEncryptionService>(provider =>
        {
            IEnvironmentService environmentService = provider.GetRequiredService<IEnvironmentService>();
            string symmetricKey = environmentService.GetEnvironmentVariable(EnvironmentVariableNames.SymmetricKey);

            IHostEnvironment hostEnvironment = provider.GetRequiredService<IHostEnvironment>();
            return new EncryptionService(symmetricKey, hostEnvironment);
        });
 
        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddCiApi(this IServiceCollection services)
    {
        // This calls the AddCiApi overload that takes a configuration callback, not this method,
        // so there is no recursion.
        services.AddCiApi((_, configuration) =>
        {
            // Reads the process environment directly rather than through IEnvironmentService, and
            // falls back to a fixed default base URL when the variable is unset.
            configuration.BaseUrl = Environment.GetEnvironmentVariable(EnvironmentVariableNames.CiApiBaseUrl) ?? "https://api.ci.example.com";
        });

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddApplicationFileSystemAbstractions(this IServiceCollection services)
    {
        // Wraps the real System.IO.Abstractions file system, so FileSystemService works against
        // the IFileSystem abstraction rather than static System.IO calls.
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
        // Transient, so each resolution builds a new handler; it passes 3 as
        // maxTokenRefreshAttempts and null for authorizedBaseUrls.
        services.AddTransient<UnauthorizedResponseHandler>(provider =>
        {
            var credentialsService = provider.GetRequiredService<IAccessTokenAccessor>();
            var tokenRefreshService = provider.GetRequiredService<ITokenRefreshService>();
            var logger = provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UnauthorizedResponseHandler>>();
            return new UnauthorizedResponseHandler(credentialsService, tokenRefreshService, maxTokenRefreshAttempts: 3, logger, authorizedBaseUrls: null);
        });
 
        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddApplicationTaskPools(this IServiceCollection services)
    {
        // Uploads and downloads get separate keyed pools, so saturation of one cannot starve the
        // other.
        services.AddKeyedSingleton<ITaskPool>(WorkerPoolKeys.UploadTaskPool, (_, _) =>
        {
            // Priority scheduling runs the oldest transfer (lowest CreatedOn ticks) first.
            return new TaskPool(300, 300, TaskPoolSchedulingMode.Priority);
        });

        // Same arguments as the upload pool, but a separate instance, so changing one leaves the
        // other unchanged. Consumers must request a pool by its key; an unkeyed ITaskPool request
        // finds neither.
        services.AddKeyedSingleton<ITaskPool>(WorkerPoolKeys.DownloadTaskPool, (_, _) =>
        {
            return new TaskPool(300, 300, TaskPoolSchedulingMode.Priority);
        });

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddApplicationUploaderClients(this IServiceCollection services)
    {
        // Unlike AddCiApi above, both URLs come through IEnvironmentService with no fallback, so
        // either may be null in the configuration.
        services.AddCiUploader(provider =>
        {
            IEnvironmentService environmentService = provider.GetRequiredService<IEnvironmentService>();
            string? ioApiBaseUrl = environmentService.GetEnvironmentVariable(EnvironmentVariableNames.IoApiBaseUrl);
            string? ciApiBaseUrl = environmentService.GetEnvironmentVariable(EnvironmentVariableNames.CiApiBaseUrl);
            return new Uploader.UploaderConfiguration
            {
                CiApiBaseUrl = ciApiBaseUrl,
                IoApiBaseUrl = ioApiBaseUrl
            };
        });

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddUploadManager(this IServiceCollection services)
    {
        services.AddSingleton<IDriveMonitorRegistry, DriveMonitorRegistry>();
        // The collision helper is registered here, in the transfer module, although it belongs to
        // the watch-folder helpers namespace.
        services.AddScoped<IFileCollisionHelper, FileCollisionHelper>();
        services.AddSingleton<IS3MultipartUploadService, S3MultipartUploadService>();
        // The platform check runs when the singleton is first resolved. Windows gets a directly
        // constructed instance, and every other platform gets the Mac implementation, built with
        // ActivatorUtilities so that its constructor arguments come from the container.
        services.AddSingleton<ISleepPreventionService>(provider => OperatingSystem.IsWindows()
            ? new SleepPreventionServiceWindows()
            : ActivatorUtilities.CreateInstance<SleepPreventionServiceMac>(provider));
        services.AddSingleton<IChecksumService, ChecksumService>();
        services.AddSingleton<ISaveTransferStateBuffer, SaveTransferStateBuffer>();
        services.AddSingleton<ITransferPartManager, TransferPartManager>();
        // The upload and download managers are scoped, so the singleton workers that use them need
        // a scope for each unit of work.
        services.AddScoped<IUploadManager, UploadManager>();
        services.AddScoped<IDownloadManager, DownloadManager>();
        services.AddSingleton<IAwsCredentialCache, AwsCredentialCache>();
        services.AddScoped<ICheckStorageAndResumeTransfersService, CheckStorageAndResumeTransfersService>();
        services.AddScoped<IBatchStatsService, BatchStatsService>();
        services.AddScoped<IBatchStatusService, BatchStatusService>();
        services.AddScoped<IBatchCleanupService, BatchCleanupService>();
        services.AddScoped<IDownloadBatchCleanupService, DownloadBatchCleanupService>();
        services.AddScoped<IUploadBatchCleanupService, UploadBatchCleanupService>();
        // Hosted services start in registration order, so CheckStorageAndResumeTransfersWorker
        // starts first in this group.
        services.AddHostedService<CheckStorageAndResumeTransfersWorker>();
        services.AddHostedService<UploadWorker>();
        services.AddHostedService<DownloadWorker>();
        services.AddHostedService<PrepareFolderTreesWorker>();
        services.AddHostedService<ScanFoldersWorker>();
        services.AddHostedService<GetDownloadUrlsWorker>();
        services.AddHostedService<SaveFilePartsWorker>();
        services.AddHostedService<CalculateBatchStatsWorker>();
        services.AddHostedService<UpdateBatchStatusWorker>();
        services.AddHostedService<SaveTransfersStateWorker>();
        services.AddHostedService<BatchCleanupWorker>();
        services.AddHostedService<PreventSystemSleepWorker>();
        services.AddHostedService<ScanFolderForUploadWorker>();
        services.AddHostedService<CreateCiFoldersWorker>();
        services.AddHostedService<CreateAssetsForUploadWorker>();
        services.AddHostedService<InitiateS3MultipartUploadWorker>();
        services.AddHostedService<PollUploadedAssetStatusWorker>();
        services.AddHostedService<FileHashWorker>();
        services.AddHostedService<FileVerificationWorker>();
        services.AddHostedService<RetryWorker>();

        return services;
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Extension method")]
    public static IServiceCollection AddWatchFolders(this IServiceCollection services)
    {
        services.AddScoped<IDownloadFolderService, DownloadFolderService>();
        // The buffers and the folder watcher are singletons, so every consumer shares one
        // instance. Because the container creates them, the asynchronously disposable buffers are
        // disposed along with the provider.
        services.AddSingleton<IFileSystemEventBuffer, FileSystemEventBuffer>();
        services.AddSingleton<IWatchAuditEntryBuffer, WatchAuditEntryBuffer>();
        services.AddSingleton<IFolderWatcher, LocalFolderWatcher>();
        services.AddScoped<ILocalFolderScanService, LocalFolderScanService>();
        // The watch-folder workers are registered after every transfer worker, so they start last.
        services.AddHostedService<ProcessLocalFsEventsWorker>();
        services.AddHostedService<ScanLocalWatchFoldersWorker>();
        services.AddHostedService<ScanWatchDirectoriesWorker>();
        services.AddHostedService<CreateWatchCiFoldersWorker>();
        services.AddHostedService<SyncWatchFoldersWorker>();
        services.AddHostedService<ReconcileWatchFoldersWorker>();
        services.AddHostedService<ScanCiWatchFoldersWorker>();
        services.AddHostedService<CaptureCiEventsWorker>();
        services.AddHostedService<ProcessCiEventsWorker>();

        return services;
    }
}
