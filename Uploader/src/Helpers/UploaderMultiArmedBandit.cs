/*
 * Picks how many concurrent upload connections to use, between 1 and 300, from decayed per-count
 * statistics kept in ConnectionRewards. Callers feed it measured speeds through RecordSample,
 * failures through RecordFailure and per-part aggregates through DiscountRewards, and ask
 * GetBestArm for the next count. A decision first waits until the current count has enough samples
 * and backs off when that count fails too often. Otherwise it explores by doubling with
 * probability Epsilon, then fine-tunes by one step, and finally picks the lowest count whose
 * failure-adjusted score ties the best. Every statistic decays with a five-minute half-life, and
 * SetSpeedLimit restarts exploration when the limit changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Common;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Uploader.Helpers;

/// <summary>
/// Manages upload connection optimization using a Multi-Armed Bandit algorithm with an Epsilon-Greedy strategy.
/// </summary>

class UploaderMultiArmedBandit : IUploadOptimizerBandit
{
    private readonly int _maxConnections;
    private readonly Microsoft.Extensions.Logging.ILogger<CiUploader> _logger;
    private readonly IBandwidth _bandwidth;
    private readonly Random _random = new();

    /// <summary>
    /// long.MaxValue means no limit. It is compared directly with average rewards, so it must use
    /// the same unit as the speeds given to RecordSample.
    /// </summary>
    public long SpeedLimit { get; private set; } = long.MaxValue;

    /// <summary>
    /// Prefilled with keys 1 through 300, so a nonzero connection count outside that range throws
    /// KeyNotFoundException where it is used as an index.
    /// </summary>
    public Dictionary<int, ConnectionRewards> ConnectionRewardsMap;

    /// <summary>
    /// Initializes the bandit with default exploration and reliability settings.
    /// </summary>
    public UploaderMultiArmedBandit(
        [FromKeyedServices("CiUploaderBandwidth")] IBandwidth bandwidth,
        Microsoft.Extensions.Logging.ILogger<CiUploader> logger)
    {
        _bandwidth = bandwidth;
        _logger = logger;
        // Each exploration step subtracts 0.005, so after 20 steps Epsilon reaches 0 and
        // IsExploring turns false.
        Epsilon = 0.1f;
        EpsilonDecay = 0.005f;
        FineTuneEpsilon = 0.1f;
        MinFineTuneEpsilon = 0.01f;
        // A zero decay leaves FineTuneEpsilon at 0.1 for good, so MinFineTuneEpsilon never takes
        // effect.
        FineTuneEpsilonDecay = 0f;
        _maxConnections = 300;
        ConnectionRewardsMap = InitializeRewardMap();
        DecayHalfLife = TimeSpan.FromMinutes(5.0d);
        FailureExponent = 2.0f;
        // With no penalty and exponent 2, the adjusted score is speed * (1 - failureRate)^2.
        FailurePenalty = 0.0f;
        MaxTolerableFailureRate = 0.2f;
        StableFailureRateThreshold = 0.05f;
        RapidBackoffFailureRateThreshold = 0.2f;
        RapidBackoffMinEffectiveAttempts = 20;
    }

    public float Epsilon { get; private set; }
    public float FineTuneEpsilon { get; set; }
    public float MinFineTuneEpsilon { get; set; }
    public float EpsilonDecay { get; }
    public float FineTuneEpsilonDecay { get; }
    /// <summary>
    /// The small threshold absorbs float rounding left after repeated subtraction.
    /// </summary>
    public bool IsExploring => Epsilon > 0.0001;
    public bool IsFineTuning => !IsExploring && FineTuneEpsilon > 0.0001;

    public TimeSpan DecayHalfLife { get; set; }

    public float FailureExponent { get; set; }
    public float FailurePenalty { get; set; }
    public float MaxTolerableFailureRate { get; set; }
    public float StableFailureRateThreshold { get; set; }
    public float RapidBackoffFailureRateThreshold { get; set; }
    public int RapidBackoffMinEffectiveAttempts { get; set; }

    /// <summary>
    /// Selects the best number of connections to use for processing.
    /// </summary>
    /// <returns>The optimal number of connections.</returns>
    public int GetBestArm(int currentConnections, int totalTasks)
    {
        // The cap stops the count from exceeding the remaining tasks, for example 5 tasks and a
        // chosen arm of 8 returns 5.
        int cap = Math.Min(totalTasks, _maxConnections);
        int arm = GetBestArmInternal(currentConnections, cap);
        return Math.Min(arm, cap);
    }

    public int GetBestArmInternal(int currentConnections, int maxTotalConnections)
    {
        if (currentConnections == 0)
        {
            // Start processing with 1 connection
            return 1;
        }

        // Decays all arms to the current time before any statistic is read, so idle arms lose
        // weight.
        DecayAll(DateTime.UtcNow);

        // Limit exploration to the number of remaining parts.
        int span = Math.Min(maxTotalConnections, _maxConnections);
        // Exploration stays possible only while the current count is below the cap.
        bool exploring = currentConnections < span;

        // Until the current arm has 25 decayed samples (plus 10 fine-tune samples while
        // fine-tuning), the count is held.
        if (!IsConnectionStatisticallySignificant(currentConnections))
        {
            // Not enough data to make a decision, keep the current number of connections
            return currentConnections;
        }

        ConnectionRewards current = ConnectionRewardsMap[currentConnections];

        // Triggers at a failure rate of at least 20% over at least 20 effective attempts. It moves
        // to the best significant arm with at most 5% failures, or else halves the count, for
        // example 40 to 20.
        if (ShouldRapidBackoff(current) && currentConnections > 1)
        {
            return GetStableFallback(currentConnections) ?? Math.Max(1, currentConnections / 2);
        }

        bool isSpeedLimitMet = IsBandwidthLimitMet(currentConnections);

        // Active exploration (epsilon exploration)
        if (exploring && !isSpeedLimitMet && IsExploring && Probability(Epsilon))
        {
            // Exploration: try a random connection count
            int arm = ExploreNewConnection(currentConnections);
            Epsilon = Math.Max(0f, Epsilon - EpsilonDecay);
            // Clearing the explored weight forces the new arm to gather 25 fresh samples before it
            // counts as significant, so it is held that long.
            ConnectionRewardsMap[arm].ExplorerReset();
            return arm;
        }

        // Fine-tuning applies when no more connections can be explored,
        // the speed limit is met, or the fine-tuning stage has been reached
        if (!exploring || isSpeedLimitMet || IsFineTuning)
        {
            if (Probability(FineTuneEpsilon))
            {
                int arm = ExploreNeighboringConnection(currentConnections);
                // While fine-tuning, the neighbour must gather 10 fresh fine-tune samples before
                // the next decision.
                ConnectionRewardsMap[arm].FineTuneReset();
                // When the speed limit is met, FineTuneEpsilon is left unchanged so neighbour
                // probing continues at the same rate.
                if (!isSpeedLimitMet)
                {
                    FineTuneEpsilon = Math.Max(FineTuneEpsilon - FineTuneEpsilonDecay, MinFineTuneEpsilon);
                }

                return arm;
            }
        }

        return GetBestConnection(currentConnections);
    }

    public void SetSpeedLimit(long speedLimit)
    {
        // Setting the same value again is a no-op. Any new value puts both epsilons back to 0.1.
        if (SpeedLimit == speedLimit) return;
        SpeedLimit = speedLimit;
        // Reset epsilon so it explores again
        Epsilon = 0.1f;
        FineTuneEpsilon = 0.1f;
    }

    /// <summary>
    /// Doubles the count and clamps it to 300, for example 1 to 2, 3 to 6 and 200 to 300.
    /// </summary>
    private int ExploreNewConnection(int currentConnections)
    {
        if (currentConnections == 0)
        {
            // Initial exploration
            return 1; // Try with 1 connection
        }

        if (currentConnections == 1)
        {
            // Initial exploration
            return 2; // Try with 2 connections
        }

        // Exponential exploration up to max connections
        // Exponential growth: currentConnections * 2
        return Math.Min(currentConnections * 2, _maxConnections);
    }

    // Determines if we've met the bandwidth limit based on previous speed observations.
    private bool IsBandwidthLimitMet(int currentConnections)
    {
        if (SpeedLimit == long.MaxValue)
            return false;

        float speed = ConnectionRewardsMap[currentConnections].AverageReward;

        // If we're already above or at the stored speed, we've presumably hit or exceeded the limit.
        return speed > SpeedLimit || IsDifferenceInsignificant(speed, SpeedLimit, 0.1f);
    }

    /// <summary>
    /// One connection always moves to 2. Otherwise the count steps up or down by one with equal
    /// odds, kept within 1 to 300.
    /// </summary>
    private int ExploreNeighboringConnection(int currentConnections)
    {
        // Explore the neighboring number of connections
        if (currentConnections == 1)
        {
            return 2; // If there is 1 connection, try 2 connections
        }

        return Probability(0.5f)
            ? Math.Min(currentConnections + 1, _maxConnections)
            : Math.Max(currentConnections - 1, 1);
    }

    /// <summary>
    /// Both the maximum and each candidate score are capped at SpeedLimit. Arms within 1% of the
    /// maximum tie, and the smallest tied count wins. For example, scores of 50 at 10 connections
    /// and 50.3 at 20 differ by 0.6%, so 10 is chosen. If no arm qualifies, the current count is
    /// kept.
    /// </summary>
    private int GetBestConnection(int currentConnections)
    {
        float maxScore = GetMaximumAdjustedScore();

        // A maximum of zero or less means no significant arm with tolerable failures, or only zero
        // scores.
        if (maxScore <= 0f) // Explorer stuck in some bad connection count
            return 1;

        return ConnectionRewardsMap.Values
            .Where(cr => cr.ConcurrentConnections > 0) // has data
            .Where(cr => cr.IsSignificant()) // enough evidence
            .Where(cr => cr.FailureRate <= MaxTolerableFailureRate) // hard reliability gate
            .Where(cr => IsDifferenceInsignificant(Math.Min(cr.AdjustedScore(FailureExponent, FailurePenalty), SpeedLimit),
                maxScore)) // tie tier
            .MinBy(cr => cr.ConcurrentConnections) // prefer the lowest tied connection count
            ?.ConcurrentConnections ?? currentConnections;
    }

    // Checks whether the relative difference between two values is below the threshold
    private bool IsDifferenceInsignificant(float a, float b, float pValue = 0.01f)
    {
        // Avoids division by zero. Against zero, only zero itself counts as equal.
        if (b == 0f)
            return a == 0f;

        return Math.Abs(a - b) / Math.Abs(b) < pValue;
    }

    /// <summary>
    /// Returns 0 when no arm is significant with a failure rate of 20% or less.
    /// </summary>
    private float GetMaximumAdjustedScore()
    {
        float candidate = ConnectionRewardsMap.Values
            .Where(cr => cr.IsSignificant())
            .Where(cr => cr.FailureRate <= MaxTolerableFailureRate)
            .MaxBy(cr => cr.AdjustedScore(FailureExponent, FailurePenalty))
            ?.AdjustedScore(FailureExponent, FailurePenalty) ?? 0f;

        return Math.Min(candidate, SpeedLimit);
    }

    public void RecordSample(float uploadSpeed, int connectionCount)
    {
        if (connectionCount <= 0)
            return;

        // Counts above 300 are recorded on arm 300, and counts of zero or less are dropped.
        if (connectionCount > _maxConnections)
            connectionCount = _maxConnections;

        DateTime now = DateTime.UtcNow;

        ConnectionRewards cr = ConnectionRewardsMap[connectionCount];
        cr.ConcurrentConnections = connectionCount;
        cr.AddSample(uploadSpeed, now, DecayHalfLife);

        // Fine-tune statistics only receive samples while exploration has ended and fine-tuning is
        // active.
        if (IsFineTuning)
        {
            cr.AddFineTuneSample(uploadSpeed, now, DecayHalfLife);
        }
    }

    public void RecordFailure(int connectionCount)
    {
        if (connectionCount <= 0)
            return;

        if (connectionCount > _maxConnections)
            connectionCount = _maxConnections;

        DateTime now = DateTime.UtcNow;

        // A failure is charged to every arm at or above the failing count, so a failure at 8
        // connections raises the attempts and failures of arms 8 through 300.
        foreach (ConnectionRewards c in ConnectionRewardsMap.Values.Where(c => c.ConcurrentConnections >= connectionCount))
        {
            c.AddFailure(now, DecayHalfLife);
        }
    }

    public void DiscountRewards(Dictionary<int, FilePartConnectionStats> filePartStatMap)
    {
        DateTime now = DateTime.UtcNow;

        foreach (var (key, connectionStatistics) in filePartStatMap)
        {
            // Keys outside 1 to 300 are skipped.
            if (!ConnectionRewardsMap.TryGetValue(key, out var rewards)) continue;
            rewards.DiscountRewards(connectionStatistics, now, DecayHalfLife);
        }
    }

    private bool IsConnectionStatisticallySignificant(int connection)
    {
        ConnectionRewards cr = ConnectionRewardsMap[connection];

        if (IsFineTuning)
        {
            return cr.IsSignificantByFineTuneSamples();
        }

        return cr.IsSignificant();
    }

    private bool Probability(float probability)
    {
        // NextDouble is in [0, 1), so a probability of 0 is never hit.
        return _random.NextDouble() < probability;
    }

    // Initializes the reward map with connection counts from 1 to 300
    private Dictionary<int, ConnectionRewards> InitializeRewardMap()
    {
        var map = new Dictionary<int, ConnectionRewards>();

        for (int i = 1; i <= _maxConnections; i++)
        {
            map.TryAdd(i, new ConnectionRewards());
            map[i].ConcurrentConnections = i;
        }

        return map;
    }

    private void DecayAll(DateTime now)
    {
        foreach (var kv in ConnectionRewardsMap)
        {
            kv.Value.DecayTo(now, DecayHalfLife);
        }
    }

    private bool ShouldRapidBackoff(ConnectionRewards cr)
    {
        return cr.EffectiveAttemptCount >= RapidBackoffMinEffectiveAttempts &&
               cr.FailureRate >= RapidBackoffFailureRateThreshold;
    }

    private int? GetStableFallback(int currentConnections)
    {
        // Ties in score go to the smaller count. Math.Min means that a best arm above the current
        // count yields the current count, so no backoff happens then.
        ConnectionRewards? best = ConnectionRewardsMap.Values
            .Where(cr => cr.IsSignificant())
            .Where(cr => cr.FailureRate <= StableFailureRateThreshold)
            .OrderByDescending(cr => cr.AdjustedScore(FailureExponent, FailurePenalty))
            .ThenBy(cr => cr.ConcurrentConnections)
            .FirstOrDefault();

        return best == null ? null : Math.Min(best.ConcurrentConnections, currentConnections);
    }
}

/// <summary>
/// Stores reward statistics for a specific number of connections.
/// </summary>
class ConnectionRewards
{
    /// <summary>
    /// Moved only when a decay actually changes the weights.
    /// </summary>
    private DateTime _lastUpdateUtc = DateTime.UtcNow;

    /// <summary>
    /// Never decays, unlike every weight below.
    /// </summary>
    private double _rawSampleCount = 0.0;

    // Speed statistics
    private double _speedSum = 0.0;
    private double _speedWeight = 0.0;

    // Fine tune statistics (only counted when fine tuning)
    private double _fineTuneSum = 0.0;
    private double _fineTuneWeight = 0.0;

    /// <summary>
    /// Weight of samples since the last ExplorerReset, decayed like the others.
    /// </summary>
    private double _exploredWeight = 0.0;

    // Success / failure statistics
    private double _attemptsWeight = 0.0; // number of tasks using this connection count
    private double _failuresWeight = 0.0;

    public int ConcurrentConnections { get; set; }

    public long SampleCount => (long)_rawSampleCount;
    public long ExploredSampleCount => (long)Math.Round(_exploredWeight);

    public float AverageReward => _speedWeight <= 0 ? 0f : (float)(_speedSum / _speedWeight);

    public long FineTuneSampleCount => (long)Math.Round(_fineTuneWeight);

    public float FineTuneAverageReward => _fineTuneWeight <= 0 ? 0f : (float)(_fineTuneSum / _fineTuneWeight);

    public float FailureRate => _attemptsWeight <= 0 ? 0f : (float)(_failuresWeight / _attemptsWeight);
    public double EffectiveAttemptCount => _attemptsWeight;

    /// <summary>
    /// A half-life of zero or less disables decay. A 5-minute gap with a 5-minute half-life gives
    /// 0.5, and 10 minutes gives 0.25. Negative gaps are clamped to 0, giving 1.
    /// </summary>
    private static double DecayFactor(TimeSpan dt, TimeSpan halfLife)
    {
        if (halfLife <= TimeSpan.Zero) return 1.0;

        double t = Math.Max(0, dt.TotalSeconds);
        double h = Math.Max(1e-9, halfLife.TotalSeconds);

        // 2^(-t/h) = exp(-ln2 * t/h)
        return Math.Exp(-Math.Log(2.0) * t / h);
    }

    public void DecayTo(DateTime nowUtc, TimeSpan halfLife)
    {
        double factor = DecayFactor(nowUtc - _lastUpdateUtc, halfLife);
        // Every weight is scaled by the same factor, so averages and the failure rate keep their
        // value and only their evidential weight shrinks.
        if (factor < 1.0)
        {
            _speedSum *= factor;
            _speedWeight *= factor;

            _fineTuneSum *= factor;
            _fineTuneWeight *= factor;

            _exploredWeight *= factor;

            _attemptsWeight *= factor;
            _failuresWeight *= factor;

            _lastUpdateUtc = nowUtc;
        }
    }

    public void AddSample(float reward, DateTime nowUtc, TimeSpan halfLife)
    {
        DecayTo(nowUtc, halfLife);

        // Each speed sample also counts as one successful attempt, which lowers the failure rate.
        _attemptsWeight += 1.0;
        _speedSum += reward;
        _speedWeight += 1.0;
        _exploredWeight += 1.0;

        _rawSampleCount += 1.0;
    }

    /// <summary>
    /// Only counts speed samples when called in fine tuning stage
    /// </summary>
    public void AddFineTuneSample(float reward, DateTime nowUtc, TimeSpan halfLife)
    {
        DecayTo(nowUtc, halfLife);

        _fineTuneSum += reward;
        _fineTuneWeight += 1.0;
    }

    /// <summary>
    /// Reset exploration to not count bad bytes transferred only caused by old data
    /// </summary>
    public void ExplorerReset()
    {
        _exploredWeight = 0.0;
    }

    /// <summary>
    /// Clears both the fine-tune sum and weight, so the fine-tune average starts over.
    /// </summary>
    public void FineTuneReset()
    {
        _fineTuneWeight = 0.0;
        _fineTuneSum = 0.0;
    }

    public bool IsSignificant()
    {
        // Both weights decay, so an arm that once had 30 samples and then sits idle for 5 minutes
        // drops to 15 and is no longer significant.
        return _exploredWeight >= 25.0 && _speedWeight >= 25.0;
    }

    public bool IsSignificantByFineTuneSamples()
    {
        return IsSignificant() && _fineTuneWeight >= 10f;
    }

    public void AddFailure(DateTime nowUtc, TimeSpan halfLife)
    {
        DecayTo(nowUtc, halfLife);
        // A failure adds to attempts but not to the speed weight, so it raises FailureRate without
        // changing AverageReward.
        _attemptsWeight += 1.0;
        _failuresWeight += 1.0;
    }

    public void DiscountRewards(FilePartConnectionStats partConnectionStats, DateTime nowUtc, TimeSpan halfLife)
    {
        if (partConnectionStats == null || partConnectionStats.SampleCount <= 0)
        {
            return;
        }

        DecayTo(nowUtc, halfLife);
        // The aggregate is added as SampleCount samples of its average. For example, 1,000,000
        // bytes over 4 samples adds four samples of 250,000.
        var avg = partConnectionStats.BytesTransferred / Math.Max(1.0, partConnectionStats.SampleCount);
        _attemptsWeight += partConnectionStats.SampleCount;
        _speedSum += avg * partConnectionStats.SampleCount;
        _speedWeight += partConnectionStats.SampleCount;
        _exploredWeight += partConnectionStats.SampleCount;
        _rawSampleCount += partConnectionStats.SampleCount;
    }

    public float AdjustedScore(float failureExponent, float failurePenalty)
    {
        float s = AverageReward;
        float p = Math.Clamp(FailureRate, 0f, 1f);
        // A speed of 100 with a 10% failure rate and exponent 2 gives 100 * 0.81 = 81. Negative
        // results are floored at 0.
        float score = s * (float)Math.Pow(1 - p, failureExponent) - failurePenalty * p;
        return Math.Max(0, score);
    }

    public bool IsSingleConnectionSpeedDegraded(float singleConnectionSpeed)
    {
        float perConnectionSpeed = AverageReward / Math.Max(1, ConcurrentConnections);
        // For example, 10 connections averaging 50 give 5 per connection, which is below 0.7 * 8 =
        // 5.6, so the result is true.
        return perConnectionSpeed < singleConnectionSpeed * 0.7;
    }

    public bool HasData()
    {
        return _speedWeight > 0;
    }
}

/// <summary>
/// Aggregate handed to DiscountRewards. A null entry or a SampleCount of zero or less is ignored.
/// </summary>
class FilePartConnectionStats
{
    public long BytesTransferred { get; set; }
    public int SampleCount { get; set; }
}
