/*
 * Caches upload-session credentials by upload package id. Cached credentials are returned until
 * they come within the refresh threshold of expiry; after that, new ones are fetched from the CI
 * API client. Set stores credentials supplied by the caller. GetOrRefreshAsync finds or creates an
 * entry and, when the entry is empty or near expiry, hands it to RefreshEntryAsync, which
 * serializes refreshes per entry and checks again before calling the API. Each entry records its
 * last read or write, and both public methods first run EvictIdleEntries, which sweeps out entries
 * idle longer than the idle expiration at most once per cleanup interval. A failed refresh is
 * rethrown wrapped, and the entry is removed when the failure is terminal or no credentials were
 * cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CiApi;
using CiApi.Models.UploadSessions;
using Microsoft.Extensions.Logging;

namespace Application.Services;

/// <inheritdoc />
public class AwsCredentialCache : IAwsCredentialCache
{
    /// <summary>
    /// Credentials that expire within this span of the current time are refreshed instead of
    /// returned.
    /// </summary>
    private static readonly TimeSpan DefaultRefreshThreshold = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Entries not read or written for this long are removed by the idle sweep.
    /// </summary>
    private static readonly TimeSpan DefaultIdleExpiration = TimeSpan.FromHours(1);
    private static readonly TimeSpan DefaultCleanupInterval = TimeSpan.FromMinutes(1);

    private readonly ICiApiClient _ciApi;
    private readonly ILogger<AwsCredentialCache> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _refreshThreshold;
    private readonly TimeSpan _idleExpiration;
    private readonly TimeSpan _cleanupInterval;
    /// <summary>
    /// Keyed by upload package id; entries are mutated in place rather than replaced, so every
    /// caller for a key shares one entry and its refresh semaphore.
    /// </summary>
    private readonly ConcurrentDictionary<string, CredentialCacheEntry> _entries = new();
    /// <summary>
    /// UTC ticks before which no sweep may start; it starts at zero, so the first call always
    /// sweeps.
    /// </summary>
    private long _nextCleanupUtcTicks;

    public AwsCredentialCache(
        ICiApiClient ciApi,
        ILogger<AwsCredentialCache> logger)
        : this(ciApi, logger, TimeProvider.System, DefaultRefreshThreshold, DefaultIdleExpiration)
    {
    }

    public AwsCredentialCache(
        ICiApiClient ciApi,
        ILogger<AwsCredentialCache> logger,
        TimeProvider timeProvider,
        TimeSpan refreshThreshold)
        : this(ciApi, logger, timeProvider, refreshThreshold, DefaultIdleExpiration)
    {
    }

    public AwsCredentialCache(
        ICiApiClient ciApi,
        ILogger<AwsCredentialCache> logger,
        TimeProvider timeProvider,
        TimeSpan refreshThreshold,
        TimeSpan idleExpiration)
    {
        // Zero or negative spans throw ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(refreshThreshold, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(idleExpiration, TimeSpan.Zero);

        _ciApi = ciApi;
        _logger = logger;
        _timeProvider = timeProvider;
        _refreshThreshold = refreshThreshold;
        _idleExpiration = idleExpiration;
        // Sweep interval is the smaller of the idle expiration and one minute; for example, an
        // idle expiration of 30 seconds gives a sweep every 30 seconds, and one hour gives a sweep
        // every minute.
        _cleanupInterval = idleExpiration < DefaultCleanupInterval
            ? idleExpiration
            : DefaultCleanupInterval;
    }

    public void Set(string uploadPackageId, UploadSessionCredentials credentials)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uploadPackageId);
        ArgumentNullException.ThrowIfNull(credentials);

        var now = _timeProvider.GetUtcNow();
        // Passing the key being set excludes its entry from this sweep.
        EvictIdleEntries(now, uploadPackageId);

        _entries.AddOrUpdate(
            uploadPackageId,
            _ => new CredentialCacheEntry(credentials, now),
            (_, entry) =>
            {
                // Updating the existing entry instead of returning a new one keeps its RefreshLock
                // shared with callers already waiting on it.
                entry.SetCredentials(credentials, now);
                return entry;
            });
    }

    public async Task<UploadSessionCredentials> GetOrRefreshAsync(string uploadPackageId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uploadPackageId);

        var now = _timeProvider.GetUtcNow();
        EvictIdleEntries(now, uploadPackageId);

        // An unknown id gets an empty entry so that a refresh has a lock to serialize on.
        var entry = _entries.GetOrAdd(
            uploadPackageId,
            _ => new CredentialCacheEntry(null, now));
        var credentials = entry.GetCredentials(now);

        // Fast path without taking the semaphore; missing or near-expiry credentials fall through
        // to the locked refresh.
        if (credentials is not null && !ShouldRefresh(credentials, out _, out _))
        {
            return credentials;
        }

        return await RefreshEntryAsync(uploadPackageId, entry, cancellationToken);
    }

    private async Task<UploadSessionCredentials> RefreshEntryAsync(
        string uploadPackageId,
        CredentialCacheEntry entry,
        CancellationToken cancellationToken)
    {
        // Waiting happens before the try, so cancellation while waiting never releases a permit
        // that was not taken.
        await entry.RefreshLock.WaitAsync(cancellationToken);

        try
        {
            // Checks again under the lock: if another caller refreshed while this one waited, the
            // else branch returns those credentials without an API call.
            var credentials = entry.GetCredentials(_timeProvider.GetUtcNow());
            if (credentials is null)
            {
                _logger.LogDebug(
                    "Refreshing AWS credentials for upload package {UploadPackageId} because no cached credentials are available. " +
                    "Current UTC time is {NowUtc:o}; refresh threshold is {RefreshThreshold}.",
                    uploadPackageId,
                    _timeProvider.GetUtcNow().UtcDateTime,
                    _refreshThreshold);
            }
            else if (ShouldRefresh(credentials, out var expiresOnUtc, out var nowUtc))
            {
                _logger.LogDebug(
                    "Refreshing AWS credentials for upload package {UploadPackageId} because cached credentials expire at {ExpiresOnUtc:o}. " +
                    "Current UTC time is {NowUtc:o}; refresh threshold is {RefreshThreshold}.",
                    uploadPackageId,
                    expiresOnUtc,
                    nowUtc,
                    _refreshThreshold);
            }
            else
            {
                return credentials;
            }

            try
            {
                var refreshedCredentials = await _ciApi.RefreshUploadSessionCredentialsAsync(uploadPackageId, cancellationToken);
                entry.SetCredentials(refreshedCredentials, _timeProvider.GetUtcNow());
                return refreshedCredentials;
            }
            catch (CiApiException ex)
            {
                var isTerminal = IsTerminalRefreshFailure(ex);
                // On a non-terminal failure, an entry that still holds older credentials is kept;
                // an entry that never held any is removed.
                if (isTerminal || credentials is null)
                {
                    Evict(uploadPackageId, entry);
                }

                throw new AwsCredentialRefreshException(uploadPackageId, ex, isTerminal);
            }
        }
        finally
        {
            entry.RefreshLock.Release();
        }
    }

    private bool ShouldRefresh(UploadSessionCredentials credentials, out DateTime expiresOnUtc, out DateTime nowUtc)
    {
        expiresOnUtc = NormalizeExpiresOnUtc(credentials.ExpiresOn);
        nowUtc = _timeProvider.GetUtcNow().UtcDateTime;

        // With a 5-minute threshold at 12:00, credentials expiring at 12:04 refresh (12:04 <=
        // 12:05), but ones expiring at 12:06 do not.
        return expiresOnUtc <= nowUtc.Add(_refreshThreshold);
    }

    /// <summary>
    /// Local times are converted to UTC; Unspecified is taken as already UTC without shifting.
    /// </summary>
    private static DateTime NormalizeExpiresOnUtc(DateTime expiresOn)
        => expiresOn.Kind switch
        {
            DateTimeKind.Utc => expiresOn,
            DateTimeKind.Local => expiresOn.ToUniversalTime(),
            _ => DateTime.SpecifyKind(expiresOn, DateTimeKind.Utc)
        };

    /// <summary>
    /// Only 400 and 403 count as terminal; every other status is treated as retryable.
    /// </summary>
    private static bool IsTerminalRefreshFailure(CiApiException exception)
        => exception.HttpStatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden;

    private void Evict(string uploadPackageId, CredentialCacheEntry entry)
    {
        // Removes the key only while it still maps to this exact entry instance, so a newer entry
        // created after a sweep is left alone.
        _entries.TryRemove(new KeyValuePair<string, CredentialCacheEntry>(uploadPackageId, entry));
    }

    private void EvictIdleEntries(DateTimeOffset now, string activeUploadPackageId)
    {
        var nowTicks = now.UtcTicks;
        var nextCleanupUtcTicks = Volatile.Read(ref _nextCleanupUtcTicks);
        // Only the caller whose compare-exchange advances the next-cleanup time runs the sweep;
        // concurrent callers, and calls made before that time, return at once.
        if (nowTicks < nextCleanupUtcTicks ||
            Interlocked.CompareExchange(
                ref _nextCleanupUtcTicks,
                nowTicks + _cleanupInterval.Ticks,
                nextCleanupUtcTicks) != nextCleanupUtcTicks)
        {
            return;
        }

        var idleCutoff = now - _idleExpiration;
        var evictedCount = 0;

        foreach (var (uploadPackageId, entry) in _entries)
        {
            // The key of the current call is never evicted, even if it was idle before this call
            // touched it.
            if (uploadPackageId == activeUploadPackageId ||
                !entry.WasLastAccessedOnOrBefore(idleCutoff))
            {
                continue;
            }

            // Removes only if the key still maps to the same entry instance seen during
            // enumeration.
            if (_entries.TryRemove(new KeyValuePair<string, CredentialCacheEntry>(uploadPackageId, entry)))
            {
                evictedCount++;
            }
        }

        if (evictedCount > 0)
        {
            _logger.LogDebug(
                "Evicted {EvictedCount} AWS credential cache entries idle since {IdleCutoff:o}.",
                evictedCount,
                idleCutoff);
        }
    }

    /// <summary>
    /// The Lock guards the credentials and the access time for quick reads and writes, while the
    /// separate async RefreshLock is held across the API call.
    /// </summary>
    private sealed class CredentialCacheEntry
    {
        private readonly Lock _lock = new();
        private UploadSessionCredentials? _credentials;
        private DateTimeOffset _lastAccessedAt;

        public CredentialCacheEntry(UploadSessionCredentials? credentials, DateTimeOffset lastAccessedAt)
        {
            _credentials = credentials;
            _lastAccessedAt = lastAccessedAt;
        }

        public SemaphoreSlim RefreshLock { get; } = new(1, 1);

        /// <summary>
        /// Reading counts as an access and pushes back idle eviction.
        /// </summary>
        public UploadSessionCredentials? GetCredentials(DateTimeOffset accessedAt)
        {
            using (_lock.EnterScope())
            {
                _lastAccessedAt = accessedAt;
                return _credentials;
            }
        }

        public void SetCredentials(UploadSessionCredentials credentials, DateTimeOffset accessedAt)
        {
            using (_lock.EnterScope())
            {
                _credentials = credentials;
                _lastAccessedAt = accessedAt;
            }
        }

        public bool WasLastAccessedOnOrBefore(DateTimeOffset cutoff)
        {
            using (_lock.EnterScope())
            {
                return _lastAccessedAt <= cutoff;
            }
        }
    }
}
