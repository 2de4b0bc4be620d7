/*
 * Delegating handler that feeds rate-limit state to the coordinator without retrying. Every
 * request first awaits the coordinator, and every response, 429 or not, has its headers parsed and
 * passed on. A 429 also reports a delay and logs the header values, and the response is returned
 * to the caller unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common.RateLimiting.Helpers;
using Microsoft.Extensions.Logging;

namespace Common.RateLimiting;

public sealed class RateLimitTrackingHandler : DelegatingHandler
{
    private readonly IRateLimitCoordinator _coordinator;
    private readonly ILogger<RateLimitTrackingHandler> _logger;

    public RateLimitTrackingHandler(
        IRateLimitCoordinator coordinator,
        ILogger<RateLimitTrackingHandler> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        await _coordinator.WaitIfNeededAsync(cancellationToken).ConfigureAwait(false);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var info = RateLimitHeaderParser.Parse(response);
        _coordinator.UpdateFromHeaders(info);

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // The delay follows the same order as RateLimitHandler: Retry-After, then the time
            // until reset, then 5 seconds. A reset already past gives a negative span, which is
            // clamped to zero below.
            var delay = info.RetryAfter
                        ?? (info.ResetUtc is not null ? info.ResetUtc.Value - DateTimeOffset.UtcNow : TimeSpan.FromSeconds(5));

            if (delay < TimeSpan.Zero)
            {
                delay = TimeSpan.Zero;
            }

            _coordinator.OnRateLimited(delay);

            _logger.LogWarning(
                "HTTP 429 received for {Method} {Uri}. RetryAfter={RetryAfter}, Limit={Limit}, Remaining={Remaining}, ResetUtc={ResetUtc}",
                request.Method,
                request.RequestUri,
                info.RetryAfter,
                info.Limit,
                info.Remaining,
                info.ResetUtc);
        }

        return response;
    }
}
