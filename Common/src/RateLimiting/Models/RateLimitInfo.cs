/*
 * Rate-limit values parsed from response headers, set once at creation and null when absent.
 */
using System;

namespace Common.RateLimiting.Models;

public sealed class RateLimitInfo
{
    public int? Limit { get; init; }
    public int? Remaining { get; init; }
    public DateTimeOffset? ResetUtc { get; init; }
    public TimeSpan? RetryAfter { get; init; }
}
