/*
 * Runs asynchronous work from named batches while keeping a target number of tasks running at
 * once. AddTasks queues tasks and starts work up to the target. Each finished task updates the
 * counts under the lock and starts the next one, so the pool refills itself without a loop. The
 * scheduling mode picks the next task: round robin across batches, oldest queue sequence, best
 * scheduling priority, or the batch with the most tasks queued. A failed task fails its batch and
 * every task still queued in it.
 */
using System.Collections.Concurrent;

namespace Common;

public class TaskPool : ITaskPool, IDisposable
{
    /// <summary>
    /// Batches by id; a batch stays here while it has queued or running tasks, and leaves when it
    /// is drained, cancelled or failed.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskPoolBatch> _perFileTaskQueues = new();
    private int _lastQueueIndex;

    /// <summary>
    /// Running tasks per batch, changed only under _lock; an entry exists only while a task of that
    /// batch is running.
    /// </summary>
    private readonly Dictionary<TaskPoolBatch, int> _runningTasksPerBatch = new();

    private readonly Lock _lock = new();
    private readonly TaskPoolSchedulingMode _schedulingMode;

    /// <summary>
    /// The running count and the count the pool aims for; both change under _lock, and both setters
    /// keep the target within MaxConnections.
    /// </summary>
    private int _currentConnections;
    private int _targetConnections;
    /// <summary>
    /// Tasks queued or running across all batches.
    /// </summary>
    private int _totalTasks;
    /// <summary>
    /// Source of each task's rising QueueSequence, used for oldest-first order and as the final
    /// tie-break.
    /// </summary>
    private long _nextTaskSequence;
    private TimeSpan _addTasksInterval;

    public TaskPool(
        int maxConnections,
        int initialConnections,
        TaskPoolSchedulingMode schedulingMode = TaskPoolSchedulingMode.RoundRobin)
    {
        MaxConnections = maxConnections;
        InitialConnections = initialConnections;
        _schedulingMode = schedulingMode;
        _targetConnections = initialConnections;
    }

    public int InitialConnections { get; }

    public int MaxConnections { get; private set; }

    public int RunningTasks => Volatile.Read(ref _currentConnections);

    public int TargetRunningTasks => Volatile.Read(ref _targetConnections);


    public int TotalTasks => Volatile.Read(ref _totalTasks);

    public BatchCompletion AddTasks(
        string batchId,
        List<TaskPoolTask> tasks,
        CancellationToken cancellationToken)
    {

        // Numbers are taken with Interlocked before the lock is entered, and they rise in list
        // order within one call.
        AssignQueueSequences(tasks);

        using (_lock.EnterScope())
        {
            BatchCompletion batchCompletion;
            // A known id appends to that batch and reuses its completion. A batch that was
            // drained, cancelled or failed has been removed, so its id starts a new batch.
            if (!_perFileTaskQueues.TryGetValue(batchId, out var batchQueue))
            {
                // If this is a new batch, create it and add it to the dictionary
                var newBatch = new TaskPoolBatch(batchId, tasks, cancellationToken);
                _perFileTaskQueues[batchId] = newBatch;
                batchCompletion = newBatch.BatchCompletion;
            }
            else
            {
                foreach (var task in tasks)
                {
                    batchQueue.EnqueueTask(task);
                }

                batchCompletion = batchQueue.BatchCompletion;
            }

            Interlocked.Add(ref _totalTasks, tasks.Count);
            EnsureTargetConnectionsAreMetLocked();
            return batchCompletion;
        }
    }

    private void AssignQueueSequences(IEnumerable<TaskPoolTask> tasks)
    {
        foreach (var task in tasks)
        {
            task.AssignQueueSequence(
                Interlocked.Increment(ref _nextTaskSequence));
        }
    }

    public bool RemoveBatch(string batchId)
    {
        using (_lock.EnterScope())
        {
            if (!_perFileTaskQueues.TryRemove(batchId, out var batch))
            {
                return false;
            }

            // Queued tasks are cancelled and taken off the total. Running tasks carry on, and when
            // they finish they no longer change the completion, which is already cancelled.
            var removed = batch.CancelQueuedTasks();
            Interlocked.Add(ref _totalTasks, -removed);
            batch.Cancel();

            return true;
        }
    }

    public void CancelBatch(string batchId)
    {
        using (_lock.EnterScope())
        {
            // Same as RemoveBatch, without reporting whether the batch existed.
            _perFileTaskQueues.TryRemove(batchId, out var batch);
            if (batch == null)
            {
                return;
            }

            var removed = batch.CancelQueuedTasks();
            Interlocked.Add(ref _totalTasks, -removed);
            batch.Cancel();
        }
    }

    public void SetTargetConnections(int targetConnections)
    {
        using (_lock.EnterScope())
        {
            // Example: with MaxConnections 8, a target of 20 becomes 8 and -3 becomes 0. Lowering
            // the target stops no running task; it only holds back new starts.
            var normalizedTarget = Math.Clamp(targetConnections, 0, MaxConnections);

            _targetConnections = normalizedTarget;

            EnsureTargetConnectionsAreMetLocked();
        }
    }

    public void SetMaxConcurrentTasks(int maxConcurrentTasks)
    {
        using (_lock.EnterScope())
        {
            // Negative values become 0, and running tasks above the new cap are not stopped.
            MaxConnections = Math.Max(0, maxConcurrentTasks);
            if (_targetConnections > MaxConnections)
            {
                _targetConnections = MaxConnections;
            }

            EnsureTargetConnectionsAreMetLocked();
        }
    }

    public void SetAddTasksInterval(TimeSpan interval)
    {
        _addTasksInterval = interval;
    }

    public void EnsureTargetConnectionsAreMet()
    {
        using (_lock.EnterScope())
        {
            EnsureTargetConnectionsAreMetLocked();
        }
    }

    /// <summary>
    /// Needs _lock held. Example: a target of 10 with 7 running tries to start 3 more.
    /// </summary>
    private void EnsureTargetConnectionsAreMetLocked()
    {
        if (_currentConnections >= _targetConnections)
        {
            return;
        }

        var connectionsToAdd = _targetConnections - _currentConnections;
        if (connectionsToAdd > 0)
        {
            AddConnections(connectionsToAdd);
        }
    }

    private void AddConnections(int connectionsToAdd)
    {
        for (var i = 0; i < connectionsToAdd; i++)
        {
            // MaxConnections caps new starts even when the target is higher.
            if (_currentConnections >= MaxConnections)
            {
                break;
            }

            var (batch, taskToPerform) = _schedulingMode switch
            {
                TaskPoolSchedulingMode.FirstInFirstOut => TryDequeueOldestTask(),
                TaskPoolSchedulingMode.Priority => TryDequeuePriorityTask(),
                TaskPoolSchedulingMode.LargestFirst => TryDequeueLargestBatchTask(),
                _ => TryDequeueRoundRobinTask(),
            };

            // When no task is queued the loop ends; later completions or AddTasks calls start more
            // work.
            if (taskToPerform == null || batch == null)
            {
                break;
            }

            // The counters rise under the lock before the task starts, so they match the
            // decrements in its finally block.
            _currentConnections++;
            _runningTasksPerBatch[batch] = _runningTasksPerBatch.GetValueOrDefault(batch) + 1;

            _ = Task.Run(async () =>
            {
                Exception? failure = null;

                try
                {
                    // A task whose token was cancelled while it waited in the queue is cancelled
                    // without running its generator.
                    if (taskToPerform.CancellationToken.IsCancellationRequested)
                    {
                        taskToPerform.Cancel();
                        return;
                    }

                    var underlyingTask = taskToPerform.Generator();

                    try
                    {
                        // Exceptions are swallowed here; the task's status below tells a fault
                        // apart from a cancellation.
                        await underlyingTask.ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    if (underlyingTask.IsFaulted)
                    {
                        // The stored failure is the AggregateException that wraps the generator's
                        // error.
                        failure = underlyingTask.Exception;
                        taskToPerform.Fail(failure);
                        batch.BatchCompletion.Fail(failure);
                        return;
                    }

                    if (underlyingTask.IsCanceled)
                    {
                        taskToPerform.Cancel();
                        return;
                    }

                    taskToPerform.Complete();
                }
                catch (Exception ex)
                {
                    // Reached, for example, when the generator throws instead of returning a Task.
                    failure = ex;
                    taskToPerform.Fail(ex);
                    batch.BatchCompletion.Fail(ex);
                }
                finally
                {
                    using (_lock.EnterScope())
                    {
                        // A failure removes the batch and fails its queued tasks with the same
                        // exception; its running tasks finish normally.
                        if (failure != null && _perFileTaskQueues.TryRemove(batch.BatchId, out var failedBatch))
                        {
                            var removed = failedBatch.FailQueuedTasks(failure);
                            Interlocked.Add(ref _totalTasks, -removed);
                        }

                        _currentConnections--;
                        Interlocked.Decrement(ref _totalTasks);
                        // After a failure or a cancellation this has no effect, because the
                        // completion keeps its first outcome.
                        batch.BatchCompletion.OneFinished();
                        if (--_runningTasksPerBatch[batch] == 0)
                        {
                            _runningTasksPerBatch.Remove(batch);
                            // The key-and-value overload removes only this batch object, not a
                            // newer batch that reused the id.
                            if (batch.TaskCount == 0)
                            {
                                _perFileTaskQueues.TryRemove(
                                    new KeyValuePair<string, TaskPoolBatch>(batch.BatchId, batch));
                            }
                        }
                        EnsureTargetConnectionsAreMetLocked();
                    }
                }

            });
        }
    }

    private (TaskPoolBatch? Batch, TaskPoolTask? Task) TryDequeueRoundRobinTask()
    {
        // The cursor indexes a fresh snapshot on every call, so adding or removing batches shifts
        // which batch comes next.
        var batches = _perFileTaskQueues.Values.ToList();
        if (batches.Count == 0)
        {
            return (null, null);
        }

        for (var offset = 0; offset < batches.Count; offset++)
        {
            // Example: with three batches and cursor 2, indexes 2, 0 and 1 are tried in that
            // order; a pick at index 0 moves the cursor to 1.
            var index = (_lastQueueIndex + offset) % batches.Count;
            var batch = batches[index];
            if (batch.TaskCount > 0)
            {
                batch.TryDequeue(out var task);
                _lastQueueIndex = (index + 1) % batches.Count;
                return (batch, task);
            }
            RemoveDrainedBatch(batch);
        }

        return (null, null);
    }

    private (TaskPoolBatch? Batch, TaskPoolTask? Task) TryDequeueLargestBatchTask()
    {
        foreach (var batch in _perFileTaskQueues.Values.Where(batch => batch.TaskCount == 0).ToList())
        {
            RemoveDrainedBatch(batch);
        }

        // MaxBy returns null when no batches remain.
        var largest = _perFileTaskQueues.Values.MaxBy(batch => batch.TaskCount);
        return largest != null && largest.TryDequeue(out var task) ? (largest, task) : (null, null);
    }

    private (TaskPoolBatch? Batch, TaskPoolTask? Task) TryDequeueOldestTask()
    {
        var batches = _perFileTaskQueues.Values.ToList();
        TaskPoolBatch? selectedBatch = null;
        TaskPoolTask? selectedTask = null;

        foreach (var batch in batches)
        {
            // Only the head of each batch is compared, and the smallest QueueSequence wins.
            if (!batch.TryPeek(out var candidateTask) || candidateTask == null)
            {
                RemoveDrainedBatch(batch);
                continue;
            }

            if (selectedTask == null ||
                candidateTask.QueueSequence < selectedTask.QueueSequence)
            {
                selectedBatch = batch;
                selectedTask = candidateTask;
            }
        }

        // Peek and dequeue are separate steps, but both run under the pool lock.
        if (selectedBatch == null || !selectedBatch.TryDequeue(out var task))
        {
            return (null, null);
        }

        return (selectedBatch, task);
    }

    private (TaskPoolBatch? Batch, TaskPoolTask? Task) TryDequeuePriorityTask()
    {
        var batches = _perFileTaskQueues.Values.ToList();
        TaskPoolBatch? selectedBatch = null;
        TaskPoolTask? selectedTask = null;

        foreach (var batch in batches)
        {
            // Each batch offers its best task by CompareSchedulingPriorityTo, and the best of
            // those across all batches wins.
            if (!batch.TryPeekPriority(out var candidateTask) || candidateTask == null)
            {
                RemoveDrainedBatch(batch);
                continue;
            }

            if (selectedTask == null ||
                candidateTask.CompareSchedulingPriorityTo(selectedTask) < 0)
            {
                selectedBatch = batch;
                selectedTask = candidateTask;
            }
        }

        if (selectedBatch == null || !selectedBatch.TryDequeuePriority(out var task))
        {
            return (null, null);
        }

        return (selectedBatch, task);
    }

    /// <summary>
    /// Drops a batch with no queued tasks from the pool, unless some of its tasks still run; the
    /// last of those drops it when it finishes.
    /// </summary>
    private void RemoveDrainedBatch(TaskPoolBatch batch)
    {
        if (!_runningTasksPerBatch.ContainsKey(batch))
        {
            _perFileTaskQueues.TryRemove(batch.BatchId, out _);
        }
    }

    /// <summary>
    /// Holds nothing to release; running tasks are not stopped.
    /// </summary>
    public void Dispose()
    {
    }
}
