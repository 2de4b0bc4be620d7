namespace Common;

/// <summary>
/// Order in which the pool picks tasks from its batches.
/// </summary>
public enum TaskPoolSchedulingMode
{
    RoundRobin,

    FirstInFirstOut,

    Priority,

    /// <summary>
    /// The batch with the most queued tasks is served first, from its head.
    /// </summary>
    LargestFirst
} 
