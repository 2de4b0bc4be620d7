namespace Downloader.Services;

/// <summary>
/// A download optimizer that uses the "epsilon-greedy" bandit algorithm to balance exploration and exploitation.
/// </summary>
/// <remarks>
/// This implementation automatically adjusts the number of concurrent connections based on observed throughput.
/// The optimizer uses an epsilon-greedy strategy: it occasionally "explores" different connection counts to discover
/// potentially better configurations, and mostly "exploits" the best-known connection count. Exploration uses two
/// strategies — doubling the connection count, and probing neighboring values to fine-tune.
/// Throughput data is used with Welford’s algorithm to maintain efficient running averages. This approach is inspired by reinforcement learning methods 
/// (the "bandit" problem) and adapted from cloud throughput optimization research: 
/// https://www.cs.princeton.edu/techreports/2016/970.pdf.
/// </remarks> 
internal class DownloadOptimizerBandit : IDownloadOptimizerBandit
{
    private readonly Random _random = new();
    public Dictionary<int, ConnectionRewards> ConnectionRewardsMap;
    private readonly int _maxConnections;

    public long SpeedLimit { get; private set; } = long.MaxValue;


    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadOptimizerBandit"/> class with default parameters.
    /// </summary>
    public DownloadOptimizerBandit()
    {
        Epsilon = 0.1f;
        EpsilonDecay = 0.01f;
        FineTuneEpsilon = 0.1f;
        MinFineTuneEpsilon = 0.01f;
        FineTuneEpsilonDecay = 0.0f;

        _maxConnections = CiDownloader.MaxConnections;
        ConnectionRewardsMap = InitializeRewardMap();
    }

    /// <summary>
    /// Gets the current exploration rate (epsilon).
    /// </summary>
    public float Epsilon { get; private set; }

    /// <summary>
    /// Gets the epsilon rate used for fine-tuning connection counts.
    /// </summary>
    public float FineTuneEpsilon { get; set; }

    /// <summary>
    /// Gets the minimum value that <see cref="FineTuneEpsilon"/> can decay to.
    /// </summary>
    public float MinFineTuneEpsilon { get; set; }

    /// <summary>
    /// Gets the value by which epsilon is decayed after each exploration.
    /// </summary>
    public float EpsilonDecay { get; }

    /// <summary>
    /// Gets the amount by which the fine-tuning epsilon decays.
    /// </summary>
    public float FineTuneEpsilonDecay { get; }

    /// <summary>
    /// Indicates whether the algorithm is currently in the exploration phase, where it actively tries new connection counts,
    /// or has transitioned to exploitation.
    /// </summary>
    public bool IsExploring => Epsilon > 0.0001; // small threshold, epsilon should never fully reach zero.

    /// <summary>
    /// Indicates whether the algorithm is in the fine-tuning exploration phase. This phase follows exploration
    /// and involves small adjustments to connection count around a deemed-optimal value.
    /// </summary>
    public bool IsFineTuning => !IsExploring && FineTuneEpsilon > 0.0001; // small threshold, epsilon should never fully reach zero.

    /// <summary>
    /// Determines the next connection count to try based on the reward distribution for each connection option.
    /// </summary>
    /// <param name="currentConnections">The current number of connections.</param>
    /// <returns>The next connection count to attempt.</returns>
    public int GetBestArm(int currentConnections)
    {
        // Start with 1 connection on first iteration.
        if (currentConnections == 0)
            return 1;

        // If the current or target connection has not received sufficient transfer samples, yet.
        if (!IsConnectionStatisticallySignificant(currentConnections))
            return Math.Min(currentConnections, _maxConnections);

        // True only when a speed limit is set and the current count's average is within 5% of it.
        bool isBandwidthLimitMet = IsBandwidthLimitMet(currentConnections);

        // Try connections to find faster settings only if bandwidth limits haven't been met.
        if (!isBandwidthLimitMet && IsExploring && Probability(Epsilon))
        {
            int exploreConnections = ExploreNewConnection(currentConnections);
            Epsilon -= EpsilonDecay;

            // Reset the counters for fresh exploration of new connections
            ConnectionRewardsMap[exploreConnections].ExplorerReset();
            return exploreConnections;
        }

        // If max speed has been reached, then try to optimize based on smaller steps.
        if (isBandwidthLimitMet || IsFineTuning)
        {
            if (Probability(FineTuneEpsilon))
            {
                int exploredConnections = ExploreNeighboringConnection(currentConnections);

                // Reset the counters for fresh exploration of new connections
                ConnectionRewardsMap[exploredConnections].FineTuneReset();

                // When a speed limit is not applied, then fine-tune by decaying fine-tune epsilon.
                if (!isBandwidthLimitMet)
                {
                    // FineTuneEpsilonDecay is 0 in the default constructor, so by default this
                    // keeps FineTuneEpsilon at 0.1 and fine-tuning never ends on its own.
                    FineTuneEpsilon = Math.Max(FineTuneEpsilon - FineTuneEpsilonDecay, MinFineTuneEpsilon);
                }

                return exploredConnections;
            }
        }

        // Otherwise, select the connection count with the highest average throughput.
        return GetBestConnection(currentConnections);
    }

    /// <summary>
    /// Sets a new speed limit.
    /// </summary>
    /// <param name="speedLimit">The new speed limit.</param>
    public void SetSpeedLimit(long speedLimit)
    {
        // Changing the limit restarts both exploration phases, because earlier averages were
        // measured under a different ceiling.
        if (SpeedLimit == speedLimit)
            return;

        SpeedLimit = speedLimit;
        Epsilon = 0.1f;
        FineTuneEpsilon = 0.1f;
    }

    /// <summary>
    /// Determines the next connection count to explore during the initial exploration phase.
    /// </summary>
    /// <param name="currentConnections">The current number of connections.</param>
    /// <returns>The next connection count to explore.</returns>
    private int ExploreNewConnection(int currentConnections)
    {
        // Start with 1 connection when currently using none, since GetBestArm() jumps to the (currentConnections * 2).
        if (currentConnections == 0) return 1;

        // Start with 8 connections when currently using 1, before multiplying it.
        if (currentConnections == 1) return 8;

        // The sequence is 1, then 8, 16, 32 and so on, capped at 300.
        return Math.Min(currentConnections * 2, _maxConnections);
    }

    private bool IsBandwidthLimitMet(int currentConnections)
    {
        if (SpeedLimit == long.MaxValue)
        {
            return false;
        }

        // Check if observed speed is within the 5% tolerance of the configured speed limit
        float averageSpeed = ConnectionRewardsMap[currentConnections].AverageReward;
        return IsDifferenceInsignificant(averageSpeed, SpeedLimit, 0.05f);
    }

    /// <summary>
    /// Determines the next connection count to explore in the fine-tuning phase.
    /// </summary>
    /// <param name="currentConnections">The current number of connections.</param>
    /// <returns>The next connection count to explore.</returns>
    private int ExploreNeighboringConnection(int currentConnections)
    {
        // 1 connection is already at lower bounds
        if (currentConnections == 1) return 2;

        if (Probability(0.5f))
            return Math.Min(currentConnections + 1, _maxConnections);

        return Math.Max(currentConnections - 1, 1);
    }

    /// <summary>
    /// Selects the connection count with the highest average throughput when exploitation is preferred.
    /// </summary>
    /// <param name="currentConnections">The current number of connections.</param>
    /// <returns>The best connection count based on observed throughput.</returns>
    private int GetBestConnection(int currentConnections)
    {
        float maxSpeed = GetMaximumAverageSpeed();

        // Choose 1 connection when no samples are recorded.
        if (maxSpeed == 0f) return 1;

        // Picks the fewest connections whose average is within 1% of the best. For example,
        // averages of 100 at 16 and 99.5 at 32 choose 16.
        return ConnectionRewardsMap.Values
            .Where(cr => cr.IsSignificant())
            .Where(cr => IsDifferenceInsignificant(System.Math.Min(cr.AverageReward, SpeedLimit), maxSpeed))
            .MinBy(cr => cr.ConcurrentConnections)
            ?.ConcurrentConnections ?? currentConnections;
    }

    /// <summary>
    /// maxSpeed must be nonzero. Both callers make sure of that.
    /// </summary>
    private bool IsDifferenceInsignificant(float averageSpeed, float maxSpeed, float pValue = 0.01f)
    {
        // Consider the average speed within p-Value proportion of the fastest speed as not being materially different
        return System.Math.Abs(averageSpeed - maxSpeed) / maxSpeed < pValue;
    }

    /// <summary>
    /// Calculates the maximum average throughput observed across all recorded connection rewards.
    /// </summary>
    /// <returns>The maximum observed average speed, and the speed limit if set.</returns>
    private float GetMaximumAverageSpeed()
    {
        float maximumSpeed = ConnectionRewardsMap.Values
            .Where(cr => cr.IsSignificant())
            .MaxBy(cr => cr.AverageReward)?.AverageReward ?? 0.0f;

        // Capping at the speed limit means all counts that reach the limit look equally fast, so
        // the fewest such connections win.
        return System.Math.Min(maximumSpeed, SpeedLimit);
    }

    /// <summary>
    /// Records a sample of the observed upload speed for a given connection count.
    /// </summary>
    /// <param name="uploadSpeed">The observed upload speed.</param>
    /// <param name="connectionCount">The connection count that the upload speed was observed with.</param>
    public void RecordSample(float uploadSpeed, int connectionCount)
    {
        // Ignore samples with unexpected connection counts
        if (connectionCount <= 0) return;

        // ConnectionRewardsMap dictionary was created with a max concurrent connection count
        if (connectionCount > _maxConnections) connectionCount = _maxConnections;

        // Every count from 1 to _maxConnections is already in the map, so this index cannot miss
        // after the clamp above.
        var connectionRewards = ConnectionRewardsMap[connectionCount];
        connectionRewards.ConcurrentConnections = connectionCount;
        connectionRewards.AddSample(uploadSpeed);

        if (IsFineTuning)
        {
            connectionRewards.AddFineTuneSample(uploadSpeed);
        }
    }

    private bool IsConnectionStatisticallySignificant(int connection)
    {
        var rewards = ConnectionRewardsMap[connection];

        if (IsFineTuning)
            return rewards.IsSignificantByFineTuneSamples();

        return rewards.IsSignificant();
    }

    /// <summary>
    /// Determines the outcome of a Bernoulli trial by comparing a uniform random number against a probability threshold.
    /// </summary>
    /// <param name="probability">The probability threshold for success, ranging from 0.0 to 1.0.</param>
    /// <returns>True if the trial succeeds, otherwise false.</returns>
    private bool Probability(float probability)
    {
        // NextDouble() generates a random number between 0.0 and 1.0.
        return _random.NextDouble() < probability;
    }

    private Dictionary<int, ConnectionRewards> InitializeRewardMap()
    {
        var map = new Dictionary<int, ConnectionRewards>();
        // Pre-filling every count lets lookups index the map directly without checking for the
        // key.
        for (int i = 1; i <= _maxConnections; i++)
        {
            map.TryAdd(i, new ConnectionRewards());
        }
        return map;
    }
}

/// <summary>
/// Represents rewards for a specific connection count.
/// </summary>
internal class ConnectionRewards
{
    public int ConcurrentConnections { get; set; }
    private long _fineTuneSampleCount = 0;
    private float _fineTuneAverageReward;
    private long _sampleCount;
    private long _exploredSampleCount;
    private float _averageReward;
    public float AverageReward => _averageReward;

    /// <summary>
    /// This is an incremental mean. For example, an average of 10 after 4 samples and a new 20
    /// gives 10 + (20-10)/5 = 12.
    /// </summary>
    public void AddSample(float reward)
    {
        _sampleCount++;
        _exploredSampleCount++;
        _averageReward += (reward - _averageReward) / _sampleCount;
    }

    public void AddFineTuneSample(float reward)
    {
        _fineTuneSampleCount++;
        _fineTuneAverageReward += (reward - _fineTuneAverageReward) / _fineTuneSampleCount;
    }

    public void ExplorerReset()
    {
        _exploredSampleCount = 0;
    }

    public void FineTuneReset()
    {
        _fineTuneSampleCount = 0;
        _fineTuneAverageReward = 0;
    }

    /// <summary>
    /// An arm needs 10,000 samples since its last exploration reset. Since 10,000 is more than
    /// 1,000, the check that follows always passes.
    /// </summary>
    public bool IsSignificant()
    {
        // Discard connections with lower than 10,000 total samples, because they are out of date.
        if (_exploredSampleCount < 10_000) return false;

        return IsSignificantBy(_exploredSampleCount);
    }

    public bool IsSignificantByFineTuneSamples()
    {
        return IsSignificant() && IsSignificantBy(_fineTuneSampleCount);
    }

    private bool IsSignificantBy(long sampleCount)
    {
        // Trust that connections with over 1,000 samples are statistically valid.
        return sampleCount >= 1_000;
    }
}
