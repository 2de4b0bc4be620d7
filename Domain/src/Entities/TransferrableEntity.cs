/*
 * Base for entities that report live transfer speed. Callers pass cumulative byte counts with a
 * timestamp to UpdateSpeed, which keeps a smoothed bytes-per-second value and drops it to zero
 * after a stretch with no progress.
 */
using Domain.Common;

namespace Domain.Entities;

public abstract class TransferrableEntity : BaseAuditableEntity
{
    public long InFlightTransferredSize { get; set; }
    public long Speed { get; set; }
    public long LastSpeedBytes { get; set; }
    public DateTime? LastSpeedSampledOn { get; set; }
    public DateTime? LastProgressOn { get; set; }

    /// <summary>
    /// The first call only seeds the sample and sets Speed to 0. Example: going from 1,000 to 5,000
    /// bytes in two seconds gives 2,000 B/s; with Speed at 1,000, the average becomes 0.3×2000 +
    /// 0.7×1000 = 1,300.
    /// </summary>
    public void UpdateSpeed(long currentBytes, DateTime utcNow, double idleTimeoutSeconds = 3.0)
    {
        if (LastSpeedSampledOn == null)
        {
            LastSpeedSampledOn = utcNow;
            LastSpeedBytes = currentBytes;
            LastProgressOn = utcNow;
            Speed = 0;
            return;
        }

        var elapsedSeconds = (utcNow - LastSpeedSampledOn.Value).TotalSeconds;

        // A repeated or earlier timestamp would mean dividing by a zero or negative span, so that
        // sample is ignored.
        if (elapsedSeconds <= 0)
            return;

        var bytesDelta = currentBytes - LastSpeedBytes;

        if (bytesDelta > 0)
        {
            var newSpeed = bytesDelta / elapsedSeconds;

            if (Speed == 0)
                Speed = (long)newSpeed;
            else
                Speed = (long)((0.30 * newSpeed) + (0.70 * Speed)); // EMA

            LastSpeedBytes = currentBytes;
            LastSpeedSampledOn = utcNow;
            LastProgressOn = utcNow;
        }
        else
        {
            // No growth, including a drop in the count, counts as idle. Idle time runs from the
            // last progress, and once it reaches idleTimeoutSeconds (3 by default), Speed resets
            // and the baseline moves to the current count.
            LastSpeedSampledOn = utcNow;

            var idleFrom = LastProgressOn ?? LastSpeedSampledOn ?? utcNow;
            var idleSeconds = (utcNow - idleFrom).TotalSeconds;

            if (idleSeconds >= idleTimeoutSeconds)
            {
                Speed = 0;
                LastSpeedBytes = currentBytes;
                LastProgressOn = utcNow;
            }
        }
    }
}
