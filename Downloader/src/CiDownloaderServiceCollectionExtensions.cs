using System.Net;
using Common;
using Common.Http;
using Downloader.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Polly;
using Polly.CircuitBreaker;
using Polly.Registry;
using Polly.Retry;

namespace Downloader;

/// <summary>
/// Provides extension methods for setting up file downloader services in an <see cref="IServiceCollection" />.
/// </summary>
public static class CiDownloaderServiceCollectionExtensions
{
    /// <summary>
    /// Registers the downloader services and optional configuration.
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    /// <param name="dlCfg">An optional delegate to apply downloader configuration. If <c>null</c>, default settings are used.</param>
    /// <returns>The updated <see cref="IServiceCollection"/> with file download services registered.</returns>
    public static IServiceCollection AddCiDownloader(
        this IServiceCollection services,
        Action<DownloaderConfiguration>? dlCfg = null)
    {
        // Register a named HttpClient

        if (dlCfg is not null)
            services.Configure(dlCfg);

        // One handler instance serves every client of this name. The infinite handler lifetime
        // below keeps the factory from recycling it.
        var primaryHandler = CiTransferSharedHandlers.SharedPrimaryHandler;

        services.AddHttpClient("CiDownloader", client =>
            {
                client.DefaultRequestVersion = HttpVersion.Version20;
                client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher;
                // The client has no total timeout. Each attempt is bounded by the 30-second
                // strategy, which sits inside the retry, so a timed-out attempt can be retried.
                client.Timeout = Timeout.InfiniteTimeSpan;
                client.DefaultRequestHeaders.UserAgent.ParseAdd("CiDownloader/1.0");
            })
            .ConfigurePrimaryHttpMessageHandler(_ => primaryHandler)
            .SetHandlerLifetime(Timeout.InfiniteTimeSpan)
            .AddResilienceHandler("downloader-pipeline", builder =>
            {
                // Up to 5 retries, about 200, 400, 800, 1600 and 3200 ms apart before jitter.
                builder.AddRetry(new HttpRetryStrategyOptions
                {
                    MaxRetryAttempts = 5,
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    Delay = TimeSpan.FromMilliseconds(200),
                    ShouldHandle = CiHttpResilience.CreateRetryPredicate()
                });
                builder.AddTimeout(
                    TimeSpan.FromSeconds(30));
                // Innermost, so it counts each attempt. With at least 20 attempts in 30 seconds
                // and half of them failing, calls are refused for 30 seconds.
                builder.AddCircuitBreaker(new HttpCircuitBreakerStrategyOptions
                {
                    SamplingDuration = TimeSpan.FromSeconds(30),
                    FailureRatio = 0.5,
                    MinimumThroughput = 20,
                    BreakDuration = TimeSpan.FromSeconds(30)
                });
            });

        // Register a general-purpose retry pipeline named "download-part-retry"
        // This pipeline retries a failed download part unless it was canceled or storage is insufficient.
        services.AddResiliencePipeline<string>("download-part-retry", builder =>
        {
            // Pause, cancel and a full disk are not retried. Pause and cancel stop at once, and
            // another attempt cannot help a full disk.
            builder.AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = 3,
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                Delay = TimeSpan.FromMilliseconds(100),
                ShouldHandle = new PredicateBuilder()
                    .Handle<Exception>(static ex =>
                        ex is not OperationCanceledException &&
                        ex is not TaskCanceledException &&
                        !IsDownloadInsufficientStorageException(ex))
            });
        });

        // Register downloader configuration
        services.AddSingleton(provider => provider.GetRequiredService<IOptions<DownloaderConfiguration>>().Value);

        services.AddSingleton<IDownloadOptimizerBandit, DownloadOptimizerBandit>();
        services.AddSingleton<ICiDownloaderStatus, CiDownloaderStatus>();

        // Register a keyed bandwidth instance
        services.AddKeyedSingleton<IBandwidth, Bandwidth>("CiDownloaderBandwidth");

        // Register a keyed task pool instance
        services.AddKeyedSingleton<ITaskPool>("CiDownloaderTaskPool", (provider, _) =>
        {
            var config = provider.GetRequiredService<DownloaderConfiguration>();
            return new TaskPool(CiDownloader.MaxConnections, config.ConcurrentConnections);
        });

        services.AddSingleton<IMemoryBudget>(provider =>
        {
            var config = provider.GetRequiredService<DownloaderConfiguration>();
            return new MemoryBudget(config.MaxMemoryBufferSize);
        });

        services.AddSingleton<ICiDownloader>(provider =>
        {
            var configuration = provider.GetRequiredService<IOptions<DownloaderConfiguration>>().Value;
            var retryProvider = provider.GetRequiredService<ResiliencePipelineProvider<string>>();
            var clientFactory = provider.GetRequiredService<IHttpClientFactory>();
            // These keys must match the keyed registrations above. GetKeyedService returns null,
            // not an error, on a mismatch.
            var taskPool = provider.GetKeyedService<ITaskPool>("CiDownloaderTaskPool");
            var optimizerBandit = provider.GetRequiredService<IDownloadOptimizerBandit>();
            var globalBandwidth = provider.GetKeyedService<IBandwidth>("CiDownloaderBandwidth");
            var memoryBudget = provider.GetRequiredService<IMemoryBudget>();
            var logger = provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CiDownloader>>();
            return new CiDownloader(configuration, retryProvider, clientFactory, taskPool!, optimizerBandit,
                globalBandwidth!, memoryBudget, logger);
        });

        // Register hosted/background services that monitor and optimize downloads
        services.AddHostedService<DownloadOptimizerWorker>();
        services.AddHostedService<PrintDownloaderStatsWorker>();

        return services;
    }

    /// <summary>
    /// Walks aggregates and inner-exception chains, so a disk-full error wrapped at any depth still
    /// stops the retry.
    /// </summary>
    private static bool IsDownloadInsufficientStorageException(Exception exception)
    {
        if (exception is DownloadInsufficientStorageException)
            return true;
        if (exception is IOException io && DownloadExceptionClassifier.IsDiskFullException(io))
            return true;
        if (exception is AggregateException aggregateException)
            return aggregateException.Flatten().InnerExceptions.Any(IsDownloadInsufficientStorageException);
        return exception.InnerException is not null && IsDownloadInsufficientStorageException(exception.InnerException);
    }
}
