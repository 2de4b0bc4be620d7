/*
 * Supplies the three callbacks a Polly retry strategy for HttpResponseMessage needs: a predicate
 * that decides whether an outcome is retried, a delay generator for 429 responses, and an on-retry
 * hook that logs each retry. The predicate and the delay generator are static and share no state,
 * while the hook captures the logger it is given. The delay generator reads headers through
 * RateLimitHeaderParser, so it interprets them the same way the rate-limit handlers do.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Common.RateLimiting.Helpers;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Polly.Timeout;

namespace Common.Http;

public static class CiHttpResilience
{
    public static Func<RetryPredicateArguments<HttpResponseMessage>, ValueTask<bool>> CreateRetryPredicate()
    {
        return static args =>
        {
            // This check runs before the exception cases. A caller's own cancellation also
            // surfaces as TaskCanceledException, and checking here stops retries for it instead of
            // treating it as a timeout.
            if (args.Context.CancellationToken.IsCancellationRequested)
            {
                return new ValueTask<bool>(false);
            }

            var exception = args.Outcome.Exception;

            if (exception is HttpRequestException)
            {
                return new ValueTask<bool>(true);
            }

            if (exception is TaskCanceledException)
            {
                // This is how HttpClient often reports command/socket timeouts.
                // Retry it, on the assumption that Cancelled originates from timeout rather than callers.
                return new ValueTask<bool>(true);
            }

            if (exception is HttpBufferIoIdleException)
            {
                return new ValueTask<bool>(true);
            }

            if (exception is TimeoutRejectedException)
            {
                return new ValueTask<bool>(true);
            }

            // Any other exception leaves Result null, so the null check below returns false for
            // it.
            var response = args.Outcome.Result;

            if (response is null)
            {
                return new ValueTask<bool>(false);
            }

            // Retries 408, 429 and every code from 500 through 599; for example, 503 and 501 are
            // retried, but 404 is not.
            var shouldRetry = response.StatusCode switch
            {
                HttpStatusCode.RequestTimeout => true, // 408
                HttpStatusCode.TooManyRequests => true, // 429
                >= HttpStatusCode.InternalServerError and <= (HttpStatusCode)599 => true,
                _ => false
            };

            return new ValueTask<bool>(shouldRetry);
        };
    }

    /// <summary>
    /// Returning null leaves the delay to the strategy's own configuration. That happens for every
    /// non-429 outcome, and for a 429 that carries neither Retry-After nor a reset header.
    /// </summary>
    public static ValueTask<TimeSpan?> RateLimitDelayGenerator(RetryDelayGeneratorArguments<HttpResponseMessage> args)
    {
        var response = args.Outcome.Result;

        if (response is null || response.StatusCode != HttpStatusCode.TooManyRequests)
        {
            return ValueTask.FromResult<TimeSpan?>(null);
        }

        var info = RateLimitHeaderParser.Parse(response);

        // Prefer Retry-After; otherwise fall back to the X rate limit reset header.
        TimeSpan? delay = info.RetryAfter;

        // Example: with no Retry-After and a reset 10 seconds ahead, the delay is 10 seconds; a
        // reset already past gives a negative span, which the clamp below lifts to zero.
        delay ??= info.ResetUtc is null
            ? null
            : info.ResetUtc.Value - DateTimeOffset.UtcNow;

        if (delay < TimeSpan.Zero)
        {
            delay = TimeSpan.Zero;
        }

        // Add jitter so many workers do not retry at the exact same moment.
        if (delay is not null)
        {
            // Next(100, 750) adds 100 to 749 milliseconds, so the 10-second case waits between
            // 10.1 and about 10.75 seconds.
            delay += TimeSpan.FromMilliseconds(Random.Shared.Next(100, 750));
        }

        return ValueTask.FromResult(delay);
    }

    public static Func<OnRetryArguments<HttpResponseMessage>, ValueTask> CreateOnRetry(ILogger logger)
    {
        return args =>
        {
            var response = args.Outcome.Result;

            // StatusCode is null when the outcome is an exception, and the exception type name is
            // null when the outcome is a response.
            var statusCode = response?.StatusCode is null
                ? (int?)null
                : (int)response.StatusCode;

            logger.LogWarning(
                "Retrying HTTP request. Attempt={Attempt}, Delay={Delay}, StatusCode={StatusCode}, Exception={ExceptionType}",
                args.AttemptNumber + 1,
                args.RetryDelay,
                statusCode,
                args.Outcome.Exception?.GetType().Name);

            return ValueTask.CompletedTask;
        };
    }
}
