/*
 * Registers the uploader and its dependencies with dependency injection. Components include a
 * caller-supplied configuration and keyed singletons for the bandwidth meter and task pool. A
 * named HttpClient runs over the process-wide socket handler through logging, token refresh on
 * unauthorized responses and rate-limit tracking, with a retry-plus-timeout resilience handler
 * innermost. Uploaders are transient, yet each receives the same meter, pool and bandit, so speed
 * and connection counts are global to the container. Two hosted services poll that shared pool,
 * one retuning its target connection count and one logging statistics.
 */
using Common;
using Common.Http;
using Common.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Registry;
using Polly.Retry;
using Polly.Timeout;
using System.Collections.Concurrent;
using System.Net;
using Uploader.Helpers;
using Uploader.Services;
using IBandwidth = Common.IBandwidth;

namespace Uploader;

public static class CiUploaderServiceCollectionExtensions
{
    /// <summary>
    /// configure is registered as the singleton factory for UploaderConfiguration, so it runs once
    /// and every consumer below, including both workers, reads that one object.
    /// </summary>
    public static IServiceCollection AddCiUploader(
        this IServiceCollection services,
        Func<IServiceProvider, UploaderConfiguration> configure)
    {
        // Core config still comes from caller.
        services.AddSingleton(configure);

        // Reuse the shared process-wide handler so uploader traffic shares sockets/TLS/HTTP2 state
        // with other CI transfer consumers.
        SocketsHttpHandler primaryHandler = CiTransferSharedHandlers.SharedPrimaryHandler;

        services.AddSingleton<LogRequestResponseHandler>();

        // A keyed singleton, so every tracking handler built below shares one coordinator across
        // all CiUploader clients.
        services.AddKeyedSingleton<IRateLimitCoordinator, RateLimitCoordinator>("CiUploader");

        // Message handlers are transient because the client factory builds a fresh handler chain
        // for each pipeline it creates.
        services.AddTransient<RateLimitTrackingHandler>(provider =>
        {
            var coordinator = provider.GetRequiredKeyedService<IRateLimitCoordinator>("CiUploader");
            var logger = provider.GetRequiredService<ILogger<RateLimitTrackingHandler>>();
            return new RateLimitTrackingHandler(coordinator, logger);
        });

        services.AddTransient<LogRequestResponseHandler>();
        
        services.AddTransient<UnauthorizedResponseHandler>(provider =>
        {
            // IAccessTokenAccessor and ITokenRefreshService are not registered in this method;
            // building this handler throws unless the host registers them.
            IAccessTokenAccessor tokenAccessor = provider.GetRequiredService<IAccessTokenAccessor>();
            ITokenRefreshService tokenRefreshService = provider.GetRequiredService<ITokenRefreshService>();
            ILogger<UnauthorizedResponseHandler> logger = provider.GetRequiredService<ILogger<UnauthorizedResponseHandler>>();
            UploaderConfiguration config = provider.GetRequiredService<UploaderConfiguration>();
            return new UnauthorizedResponseHandler(
                tokenAccessor,
                tokenRefreshService,
                maxTokenRefreshAttempts: 3,
                logger: logger,
                authorizedBaseUrls: [config.IoApiBaseUrl, config.CiApiBaseUrl]);
        });

        // Named HttpClient using the shared primaryHandler
        services.AddHttpClient("CiUploader", (sp, client) =>
        {
            // Resolving the configuration here runs the caller's factory if nothing has resolved
            // it yet.
            var config = sp.GetRequiredService<UploaderConfiguration>();

            // Set default request headers
            client.DefaultRequestVersion = HttpVersion.Version20;
            client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher;
            // An infinite client timeout leaves the time limit to the pipeline's 10-minute
            // timeout, and the infinite handler lifetime below means the shared handler is never
            // rotated.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"CiUploader/1.0");
            // new Uri throws UriFormatException if the configured IO API URL is not absolute,
            // which surfaces when the client is first created.
            client.BaseAddress = new Uri(config.IoApiBaseUrl, UriKind.Absolute);
        })
        .AddHttpMessageHandler<LogRequestResponseHandler>()
        .AddHttpMessageHandler<UnauthorizedResponseHandler>()
        .AddHttpMessageHandler<RateLimitTrackingHandler>()
        .ConfigurePrimaryHttpMessageHandler(_ => primaryHandler)
        .SetHandlerLifetime(System.Threading.Timeout.InfiniteTimeSpan)
        .AddResilienceHandler("uploader-pipeline", (builder, context) =>
        {
            // A separate logger category lets retry messages be filtered apart from the handler
            // logs.
            ILoggerFactory loggerFactory = context.ServiceProvider.GetRequiredService<ILoggerFactory>();
            ILogger logger = loggerFactory.CreateLogger("CiUploaderHttpRetry");

            // Added first, the retry wraps the timeout, so the 10-minute limit applies to each
            // attempt. Up to 4 retries wait roughly 250, 500, 1000 and 2000 ms before jitter,
            // unless the rate-limit delay generator supplies its own delay.
            builder.AddRetry(new HttpRetryStrategyOptions
            {
                MaxRetryAttempts = 4,
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                Delay = TimeSpan.FromMilliseconds(250),

                ShouldHandle = CiHttpResilience.CreateRetryPredicate(),
                DelayGenerator = CiHttpResilience.RateLimitDelayGenerator,
                OnRetry = CiHttpResilience.CreateOnRetry(logger)
            });

            builder.AddTimeout(TimeSpan.FromMinutes(10));
        });

        // An unkeyed singleton, so every DI-built uploader and the optimizer worker share one
        // bandit.
        services.AddSingleton<IUploadOptimizerBandit, UploaderMultiArmedBandit>();

        services.AddSingleton<ICiUploaderStatus, CiUploaderStatus>();
        services.AddKeyedSingleton<IBandwidth, Bandwidth>("CiUploaderBandwidth");
        // Built once from ConcurrentConnections on first resolution; later changes reach the pool
        // only through SetTargetConnections.
        services.AddKeyedSingleton<ITaskPool>("CiUploaderTaskPool", (provider, _) =>
        {
            UploaderConfiguration config = provider.GetRequiredService<UploaderConfiguration>();

            return new TaskPool(300, config.ConcurrentConnections, TaskPoolSchedulingMode.LargestFirst);
        });

        // Register the uploader, using the named HttpClient from the above
        services.AddTransient<ICiUploader>(sp =>
        {
            // Each transient uploader gets a new client from the factory, but all share the
            // factory's pooled handler chain.
            HttpClient httpClient = sp.GetRequiredService<IHttpClientFactory>()
                                      .CreateClient("CiUploader");
            IBandwidth bandwidth = sp.GetRequiredKeyedService<IBandwidth>("CiUploaderBandwidth");
            UploaderConfiguration configuration = sp.GetRequiredService<UploaderConfiguration>();
            ITaskPool taskPool = sp.GetRequiredKeyedService<ITaskPool>("CiUploaderTaskPool");
            IUploadOptimizerBandit uploaderBandit = sp.GetRequiredService<IUploadOptimizerBandit>();
            IAccessTokenAccessor tokenAccessor = sp.GetRequiredService<IAccessTokenAccessor>();
            ILogger<CiUploader> logger = sp.GetRequiredService<ILogger<CiUploader>>();
            ResiliencePipelineProvider<string> resiliencePipelineProvider =
                sp.GetRequiredService<ResiliencePipelineProvider<string>>();

            // The internal constructor is used, so the uploader does not own the client and
            // Dispose leaves it alone.
            return new CiUploader(configuration, resiliencePipelineProvider, bandwidth, taskPool, uploaderBandit, httpClient, tokenAccessor, logger);
        });


        // Both workers resolve the same keyed pool and meter given to uploaders above, so they
        // observe and steer what those uploaders draw on.
        services.AddHostedService<UploadOptimizerWorker>();
        services.AddHostedService<PrintUploaderStatsWorker>();


        services.AddRetry("upload-part-retry");

        return services;
    }
}
