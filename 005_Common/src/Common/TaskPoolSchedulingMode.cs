namespace Common;

/// <summary>
/// Order in which the pool picks tasks from its batches.
/// </summary>
public enum TaskPoolSchedulingMode
{
    RoundRobin,

    FirstInFirstOut,

    Priority
} 
