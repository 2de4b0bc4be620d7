/*
 * Delegating handler that retries requests answered with HTTP 429. Each pass awaits the
 * coordinator and sends the request. On a 429, it gives the parsed headers to the coordinator,
 * reports the chosen delay, disposes the response, waits and sends a copy of the request. A
 * non-429 response, or the 429 received once the retries are used up, goes back to the caller
 * undisposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common.RateLimiting.Helpers;
using Microsoft.Extensions.Logging;

namespace Common.RateLimiting;

public sealed class RateLimitHandler : DelegatingHandler
{
    private IRateLimitCoordinator _coordinator;
    private ILogger<RateLimitHandler> _logger;
    private int _max429Retries;

    public RateLimitHandler(
        IRateLimitCoordinator coordinator,
        ILogger<RateLimitHandler> logger,
        int max429Retries = 3)
    {
        _coordinator = coordinator;
        _logger = logger;
        _max429Retries = max429Retries;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var attempt = 0;

        while (true)
        {
            await _coordinator.WaitIfNeededAsync(cancellationToken).ConfigureAwait(false);

            // The first attempt sends the caller's own request; each retry sends a fresh copy
            // built by CloneRequestAsync.
            var requestToSend = attempt == 0
                ? request
                : await CloneRequestAsync(request, cancellationToken).ConfigureAwait(false);

            var response = await base.SendAsync(requestToSend, cancellationToken).ConfigureAwait(false);

            if (response.StatusCode != HttpStatusCode.TooManyRequests)
            {
                return response;
            }

            var info = RateLimitHeaderParser.Parse(response);
            _coordinator.UpdateFromHeaders(info);

            // With the default of 3, attempts 0 to 2 are retried and the 429 at attempt 3 is
            // returned, so a request is sent at most four times.
            if (attempt >= _max429Retries || !IsRetryable(request))
            {
                return response;
            }

            // The delay comes from Retry-After first, then the time until the reset header (at
            // least zero), then a fixed 5 seconds; for example, no Retry-After and a reset 8
            // seconds away waits 8 seconds.
            var delay = info.RetryAfter
                        ?? ComputeFallbackDelay(info)
                        ?? TimeSpan.FromSeconds(5);

            _logger.LogWarning(
                "Received HTTP 429 for {Method} {Uri}. Waiting {Delay} before retry {RetryAttempt}/{MaxRetries}.",
                request.Method,
                request.RequestUri,
                delay,
                attempt + 1,
                _max429Retries);

            _coordinator.OnRateLimited(delay);

            // Disposed here because only the final response reaches the caller.
            response.Dispose();
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

            attempt++;
        }
    }

    private static bool IsRetryable(HttpRequestMessage request)
    {
        return true;
    }

    private static TimeSpan? ComputeFallbackDelay(Models.RateLimitInfo info)
    {
        if (info.ResetUtc == null)
        {
            return null;
        }

        var delay = info.ResetUtc.Value - DateTimeOffset.UtcNow;
        return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
    }

    /// <summary>
    /// Copies the method, URI, version, version policy, headers and options into a new message. The
    /// content is buffered into a MemoryStream and rewrapped as StreamContent, with its content
    /// headers copied across, so the copy holds the whole body in memory.
    /// </summary>
    private static async Task<HttpRequestMessage> CloneRequestAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };

        foreach (var header in request.Headers)
        {
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        foreach (var option in request.Options)
        {
            clone.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
        }

        if (request.Content is not null)
        {
            var ms = new MemoryStream();
            await request.Content.CopyToAsync(ms, cancellationToken).ConfigureAwait(false);
            ms.Position = 0;

            var content = new StreamContent(ms);

            foreach (var header in request.Content.Headers)
            {
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            clone.Content = content;
        }

        return clone;
    }
}
