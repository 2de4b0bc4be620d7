/*
 * Turns the rate-limit headers of an HTTP response into a RateLimitInfo, leaving each value null
 * when its header is missing or does not parse. Limit and Remaining come from integer headers, and
 * the reset time comes from Unix epoch seconds. The retry delay comes from the typed Retry-After
 * header, with a raw whole-seconds read of the same header as the fallback.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Common.RateLimiting.Models;

namespace Common.RateLimiting.Helpers;

public static class RateLimitHeaderParser
{
    public static RateLimitInfo Parse(HttpResponseMessage response)
    {
        var limit = TryGetInt(response.Headers, "X-RateLimit-Limit");
        var remaining = TryGetInt(response.Headers, "X-RateLimit-Remaining");
        var resetUtc = TryGetEpochSeconds(response.Headers, "X-RateLimit-Reset");

        var retryAfter = TryGetRetryAfter(response.Headers.RetryAfter);

        // Some APIs may use a custom Retry-After-like numeric header.
        retryAfter ??= TryGetInt(response.Headers, "Retry-After") is { } seconds
            ? TimeSpan.FromSeconds(seconds)
            : null;

        return new RateLimitInfo
        {
            Limit = limit,
            Remaining = remaining,
            ResetUtc = resetUtc,
            RetryAfter = retryAfter
        };
    }

    private static int? TryGetInt(System.Net.Http.Headers.HttpResponseHeaders headers, string name)
    {
        if (!headers.TryGetValues(name, out var values))
        {
            return null;
        }

        // Only the first value is read, and it is parsed with the invariant culture: "120" gives
        // 120, while "1.5" or "abc" give null.
        var value = values.FirstOrDefault();

        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static DateTimeOffset? TryGetEpochSeconds(System.Net.Http.Headers.HttpResponseHeaders headers, string name)
    {
        if (!headers.TryGetValues(name, out var values))
        {
            return null;
        }

        var value = values.FirstOrDefault();

        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epochSeconds))
        {
            return null;
        }

        // FromUnixTimeSeconds throws for seconds outside the range DateTimeOffset can hold; the
        // catch turns that into null, like any other unusable header.
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
        }
        catch
        {
            return null;
        }
    }

    private static TimeSpan? TryGetRetryAfter(System.Net.Http.Headers.RetryConditionHeaderValue? retryAfter)
    {
        if (retryAfter is null)
        {
            return null;
        }

        if (retryAfter.Delta.HasValue)
        {
            return retryAfter.Delta.Value;
        }

        // An HTTP-date form becomes the time left until that date, clamped to zero when the date
        // has passed.
        if (retryAfter.Date.HasValue)
        {
            var delay = retryAfter.Date.Value - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }

        return null;
    }
}
