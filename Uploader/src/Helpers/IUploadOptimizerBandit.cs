using Uploader.Models;

namespace Uploader.Helpers;

/// <summary>
/// Multi-armed bandit used by <see cref="Upload"/> to choose how many parallel upload parts to keep in flight, based on measured upload speed.
/// Kept separate from <see cref="Upload"/> so the file-transfer pipeline stays focused on moving parts; the bandit owns its arms and rewards state.
/// </summary>
internal interface IUploadOptimizerBandit
{
    /// <summary>
    /// Probability of exploring a random arm instead of the best-known one.
    /// </summary>
    float Epsilon { get; }

    /// <summary>
    /// Picks the connection count to use next; totalTasks is passed alongside the current count so
    /// the choice can take the remaining work into account.
    /// </summary>
    int GetBestArm(int currentConnections, int totalTasks);

    /// <summary>
    /// Caps the speed the bandit works against, in the same bytes-per-second units as the recorded
    /// samples.
    /// </summary>
    void SetSpeedLimit(long speedLimit);

    /// <summary>
    /// Feed a completed part's observed throughput back into the bandit.
    /// </summary>
    void RecordSample(float uploadSpeed, int connectionCount);

    /// <summary>
    /// Penalises the arm that was in flight when a part failed, so a consistently failing concurrency stops being chosen.
    /// </summary>
    void RecordFailure(int connectionCount);

    /// <summary>
    /// Applies decay to the bandit's rewards so stale samples fade over time.
    /// </summary>
    void DiscountRewards(Dictionary<int, FilePartConnectionStats> filePartStatMap);
}
