/*
 * Registers the CI API client and its HTTP pipeline for dependency injection. The caller's
 * configure callback fills one shared settings object, and its base URL becomes the named HTTP
 * client's base address. Outgoing requests pass through the bearer-token, error,
 * rate-limit-tracking and unauthorized-response handlers in that order, then through a retry
 * pipeline that sits closest to the network. Because the retries happen inside, the outer handlers
 * see only the final response of each call.
 */
using CiApi.Http;
using Common.Http;
using Common.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Logging;
using Polly;

namespace CiApi;

/// <summary>
/// Provides extension methods for registering CI API services.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers CI API services in the dependency injection container.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <param name="configure">The configuration action for CI API settings.</param>
    public static IServiceCollection AddCiApi(this IServiceCollection services, Action<IServiceProvider, CiApiClientConfiguration> configure)
    {
        services.AddSingleton(provider =>
        {
            // The settings are built once, on first resolution, because the registration is a
            // singleton; the configure callback receives the provider so it can read other
            // services.
            var options = new CiApiClientConfiguration();
            configure(provider, options);
            return options;
        });

        services.AddSingleton<IAccessTokenAccessor, AccessTokenAccessor>();

        // Transient because the HTTP client factory needs a fresh handler instance for each
        // handler chain it builds.
        services.AddTransient<BearerTokenHandler>();

        // A keyed singleton, so every transient tracking handler shares one coordinator and the
        // rate-limit state outlives each handler.
        services.AddKeyedSingleton<IRateLimitCoordinator, RateLimitCoordinator>("CiApi");
        services.AddTransient(provider =>
        {
            var rateLimitCoordinator = provider.GetRequiredKeyedService<IRateLimitCoordinator>("CiApi");
            var logger = provider.GetRequiredService<ILogger<RateLimitTrackingHandler>>();
            return new RateLimitTrackingHandler(rateLimitCoordinator, logger);
        });

        services.AddTransient(provider =>
        {
            var hostEnvironment = provider.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>();
            var logger = provider.GetRequiredService<ILogger<HttpErrorHandler>>();
            return new HttpErrorHandler(hostEnvironment, logger);
        });

        services
            .AddHttpClient("CiApiClient", (provider, client) =>
             {
                 var options = provider.GetRequiredService<CiApiClientConfiguration>();
                 client.BaseAddress = new Uri(options.BaseUrl);
             })
             .AddHttpMessageHandler<BearerTokenHandler>()
             .AddHttpMessageHandler<HttpErrorHandler>()
             .AddHttpMessageHandler<RateLimitTrackingHandler>()
             .AddHttpMessageHandler<UnauthorizedResponseHandler>()
             .AddResilienceHandler(
                 "ciapi-pipeline",
                 (builder, context) =>
                 {
                     var loggerFactory = context.ServiceProvider.GetRequiredService<ILoggerFactory>();
                     var logger = loggerFactory.CreateLogger("CiApiHttpRetry");

                     // Four retries allow up to five attempts. The nominal exponential delays are
                     // 250, 500, 1000 and 2000 ms, with jitter, unless the delay generator
                     // supplies its own delay.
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
                     // Added after the retry, so it runs inside it and limits each attempt to two
                     // minutes rather than the whole call.
                     builder.AddTimeout(TimeSpan.FromMinutes(2));
                 });

        services.AddTransient<ICiApiClient, CiApiClient>();

        return services;
    }
}
