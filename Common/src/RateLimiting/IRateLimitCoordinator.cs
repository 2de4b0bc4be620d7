/*
 * Shared rate-limit state that callers await before sending, update from parsed headers and notify
 * of 429 delays.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.RateLimiting.Models;

namespace Common.RateLimiting;

public interface IRateLimitCoordinator
{
    Task WaitIfNeededAsync(CancellationToken cancellationToken);

    void UpdateFromHeaders(RateLimitInfo info);

    void OnRateLimited(TimeSpan delay);
}
