using System;
using System.Collections.Generic;
using System.Threading;

namespace Common;

/// <summary>
/// Pool running batches of tasks, keyed by batch id, against a target concurrency.
/// </summary>
public interface ITaskPool : IDisposable
{
    /// <summary>
    /// Gets the number of running tasks.
    /// </summary>
    int RunningTasks { get; }

    /// <summary>
    /// Gets the target number of running tasks.
    /// </summary>
    int TargetRunningTasks { get; }

    /// <summary>
    /// Gets the total number of tasks.
    /// </summary>
    int TotalTasks { get; }

    /// <summary>
    /// Sets the maximum number of target running tasks.
    /// </summary>
    /// <param name="targetConnections">The number of target running tasks.</param>
    void SetTargetConnections(int targetConnections);

    /// <summary>
    /// Sets the maximum number of concurrently running add tasks.
    /// </summary>
    /// <param name="maxConcurrentTasks">The max running task to add.</param>
    void SetMaxConcurrentTasks(int maxConcurrentTasks);

    /// <summary>
    /// Sets the time interval between two check.
    /// </summary>
    /// <param name="interval">The interval.</param>
    void SetAddTasksInterval(TimeSpan interval);

    /// <summary>
    /// Adds the task list as a batch.
    /// </summary>
    /// <param name="tasks">The task list.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    BatchCompletion AddTasks(string batchId, List<TaskPoolTask> tasks, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the current batch.
    /// </summary>
    bool RemoveBatch(string batchId);

    /// <summary>
    /// Cancels the current batch.
    /// </summary>
    void CancelBatch(string batchId);
}
