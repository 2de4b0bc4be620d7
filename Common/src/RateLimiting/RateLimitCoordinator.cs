/*
 * Keeps a shared "blocked until" time that callers wait out before they send requests. Headers
 * that report zero remaining requests together with a reset time move that time later, and so does
 * an explicit rate-limited delay. A lock guards every field, and the block only ever moves
 * forward.
 */
using Common.RateLimiting.Models;

namespace Common.RateLimiting;

public sealed class RateLimitCoordinator : IRateLimitCoordinator
{
    private readonly Lock _lock = new();

    private DateTimeOffset _blockedUntilUtc = DateTimeOffset.MinValue;
    private int? _lastKnownLimit;
    private int? _lastKnownRemaining;
    private DateTimeOffset? _lastKnownResetUtc;

    public async Task WaitIfNeededAsync(CancellationToken cancellationToken)
    {
        TimeSpan delay;

        using (_lock.EnterScope())
        {
            var now = DateTimeOffset.UtcNow;
            // The delay is computed under the lock but awaited outside it, so waiting callers do
            // not hold the lock.
            delay = _blockedUntilUtc > now ? _blockedUntilUtc - now : TimeSpan.Zero;
        }

        if (delay > TimeSpan.Zero)
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    public void UpdateFromHeaders(RateLimitInfo info)
    {
        using (_lock.EnterScope())
        {
            // Header values that are null keep the previously known values instead of erasing
            // them.
            _lastKnownLimit = info.Limit ?? _lastKnownLimit;

            _lastKnownRemaining = info.Remaining ?? _lastKnownRemaining;

            _lastKnownResetUtc = info.ResetUtc ?? _lastKnownResetUtc;

            // If there are no remaining requests and we have a reset time, extend the block
            if (info.Remaining == 0 && info.ResetUtc.HasValue)
            {
                ExtendBlockUntil(info.ResetUtc.Value);
            }
        }
    }

    public void OnRateLimited(TimeSpan delay)
    {
        // A negative delay is treated as zero, which leaves any later block already set unchanged.
        if (delay < TimeSpan.Zero)
        {
            delay = TimeSpan.Zero;
        }

        var targetUtc = DateTimeOffset.UtcNow.Add(delay);

        using (_lock.EnterScope())
        {
            ExtendBlockUntil(targetUtc);
        }
    }

    private void ExtendBlockUntil(DateTimeOffset utcTime)
    {
        // Only extend into the future. Never shorten a block.
        if (utcTime > _blockedUntilUtc)
        {
            _blockedUntilUtc = utcTime;
        }
    }
}
