/*
 * Registers a named Polly resilience pipeline that retries any failure except cancellation. It
 * makes up to 10 retries with jittered exponential backoff starting at 5 seconds, and can also
 * apply a timeout.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Polly;

namespace Common
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddRetry(
        this IServiceCollection services,
        string key,
        TimeSpan? timeout = null)
        {

            services.AddResiliencePipeline<string>(key, builder =>
            {
                // The timeout is added before the retry, so it is the outer strategy and bounds
                // the whole run of attempts rather than each single attempt.
                if (timeout.HasValue)
                    builder.AddTimeout(timeout.Value);

                builder.AddRetry(new Polly.Retry.RetryStrategyOptions
                {
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    MaxRetryAttempts = 10,
                    Delay = TimeSpan.FromSeconds(5),
                    ShouldHandle = new PredicateBuilder()
                    .Handle<Exception>(ex => ex is not OperationCanceledException)
                });
            });

            return services;
        }
    }
}
