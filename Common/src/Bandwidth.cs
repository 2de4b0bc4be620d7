/*
 * Meters transferred bytes under one lock. A queue of (time, bytes) records covers the last second
 * for the current speed, and running totals give the average and the peak. A booked-until time
 * paces callers. RecordTransferredBytes feeds all of these. Callers then ask PopSpeedRetrieveTime
 * how long to wait before moving more bytes. Reset returns every field to the state before the
 * first record.
 */
using System.Diagnostics;

namespace Common;

/// <summary>
/// Thread-safe meter of transferred bytes, shared by all parts of a transfer or of a whole client. The
/// speed is measured over the last second; a limit of long.MaxValue (or zero) means no limit.
/// </summary>
public class Bandwidth : IBandwidth
{
    private static readonly TimeSpan SpeedWindow = TimeSpan.FromSeconds(1);

    private readonly Lock _lock = new();
    private readonly Queue<(TimeSpan Time, long Bytes)> _window = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _windowBytes;
    private long _totalBytes;
    /// <summary>
    /// TimeSpan.MinValue marks that nothing has been recorded yet, and AverageSpeed returns 0 until
    /// the first record replaces it.
    /// </summary>
    private TimeSpan _firstRecord = TimeSpan.MinValue;
    private TimeSpan _throttledUntil;
    private long _maxSpeed;

    public long BandwidthLimit { get; set; } = long.MaxValue;

    public long Speed
    {
        get
        {
            using (_lock.EnterScope())
            {
                TrimWindow(_clock.Elapsed);
                return _windowBytes;
            }
        }
    }

    public long AverageSpeed
    {
        get
        {
            using (_lock.EnterScope())
            {
                if (_firstRecord == TimeSpan.MinValue)
                {
                    return 0;
                }

                // The divisor is never under one second, so an early burst is not inflated: 500
                // bytes recorded 0.2 s after the first record average 500, not 2500.
                var seconds = Math.Max((_clock.Elapsed - _firstRecord).TotalSeconds, SpeedWindow.TotalSeconds);
                return (long)(_totalBytes / seconds);
            }
        }
    }

    public long MaxSpeed => Interlocked.Read(ref _maxSpeed);

    public bool HasSpeedLimit() => BandwidthLimit > 0 && BandwidthLimit != long.MaxValue;

    public void RecordTransferredBytes(long transferredBytes)
    {
        using (_lock.EnterScope())
        {
            var now = _clock.Elapsed;
            if (_firstRecord == TimeSpan.MinValue)
            {
                _firstRecord = now;
            }

            _totalBytes += transferredBytes;
            _windowBytes += transferredBytes;
            _window.Enqueue((now, transferredBytes));
            TrimWindow(now);
            if (_windowBytes > _maxSpeed)
            {
                // The peak is compared under the lock but written with Interlocked, so MaxSpeed
                // can read it without taking the lock.
                Interlocked.Exchange(ref _maxSpeed, _windowBytes);
            }

            // Each recorded chunk books the time it may take at the limit, so all callers together
            // stay under it.
            if (HasSpeedLimit())
            {
                // Example at a limit of 1000 bytes/s: two 500-byte chunks recorded at the same
                // moment book until now+0.5 s and then now+1.0 s, so the next wait is 1000 ms.
                var start = _throttledUntil > now ? _throttledUntil : now;
                _throttledUntil = start + TimeSpan.FromSeconds((double)transferredBytes / BandwidthLimit);
            }
        }
    }

    public int PopSpeedRetrieveTime()
    {
        if (!HasSpeedLimit())
        {
            return 0;
        }

        using (_lock.EnterScope())
        {
            var wait = _throttledUntil - _clock.Elapsed;
            // Rounding up means the returned delay is never shorter than the booked remainder, and
            // a past booking yields 0.
            return wait > TimeSpan.Zero ? (int)Math.Ceiling(wait.TotalMilliseconds) : 0;
        }
    }

    public void Reset()
    {
        using (_lock.EnterScope())
        {
            _window.Clear();
            _windowBytes = 0;
            _totalBytes = 0;
            _firstRecord = TimeSpan.MinValue;
            _throttledUntil = TimeSpan.Zero;
            Interlocked.Exchange(ref _maxSpeed, 0);
        }
    }

    private void TrimWindow(TimeSpan now)
    {
        // A record leaves the window only when it is more than one second old, so a record exactly
        // one second old still counts toward Speed.
        while (_window.Count > 0 && now - _window.Peek().Time > SpeedWindow)
        {
            _windowBytes -= _window.Dequeue().Bytes;
        }
    }
}
