namespace Common;

/// <summary>
/// Tracks transfer speed and an optional byte-per-second limit.
/// </summary>
public interface IBandwidth
{
    long Speed { get; }
    long AverageSpeed { get; }
    long MaxSpeed { get; }
    /// <summary>
    /// Whether a limit is active is reported by HasSpeedLimit, not inferred here.
    /// </summary>
    long BandwidthLimit { get; set; } // Maximum allowed bytes per second

    /// <summary>
    /// Records the transfer of bytes.
    /// </summary>
    /// <param name="transferredBytes">The amount of bytes transferred</param>
    void RecordTransferredBytes(long transferredBytes);

    /// <summary>
    /// Pops the speed retrieve time.
    /// </summary>
    /// <returns>
    /// The speed retrieve time (Ms).
    /// </returns>
    int PopSpeedRetrieveTime();

    /// <summary>
    /// Reset recorded transfer history.
    /// </summary>
    void Reset();

    /// <summary>
    /// Determines whether the bandwidth has a speed limit.
    /// </summary>
    /// <returns>
    ///   <c>true</c> if the bandwidth has a speed limit; otherwise, <c>false</c>.
    /// </returns>
    bool HasSpeedLimit();
}
