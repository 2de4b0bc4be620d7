/*
 * Holds one batch's queued tasks in a lock-guarded list, together with the batch's
 * BatchCompletion. The pool takes tasks from the front or by scheduling priority, and can drain
 * the rest at once to cancel or fail them. The completion starts by expecting the initial task
 * count and is raised by one for each task added later.
 */
using System.Collections.Generic;
using System.Threading;

namespace Common;

public class TaskPoolBatch
{
    private readonly CancellationToken _cancellationToken;
    private readonly Lock _lock;
    private readonly List<TaskPoolTask> _tasks;

    public TaskPoolBatch(string BatchId, List<TaskPoolTask> Tasks, CancellationToken CancellationToken)
    {
        _cancellationToken = CancellationToken;
        this.BatchId = BatchId;
        // The completion is tied to the batch's token, so cancelling that token cancels the
        // batch's completion.
        this.BatchCompletion = new(Tasks.Count, _cancellationToken);
        _lock = new();
        // A copy, so later changes to the caller's list do not reach the queue.
        _tasks = Tasks.ToList();
    }

    public int TaskCount
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _tasks.Count;
            }
        }
    }

    public string BatchId { get; }

    public BatchCompletion BatchCompletion { get; }

    public bool TryDequeue(out TaskPoolTask? task)
    {
        using (_lock.EnterScope())
        {
            if (_tasks.Count == 0)
            {
                task = null;
                return false;
            }
            task = _tasks[0];
            // RemoveAt(0) shifts the remaining items, so each dequeue costs time in proportion to
            // the queue length.
            _tasks.RemoveAt(0);
            return true;
        }
    }

    public bool TryPeek(out TaskPoolTask? task)
    {
        using (_lock.EnterScope())
        {
            task = _tasks.FirstOrDefault();
            return task != null;
        }
    }

    public bool TryPeekPriority(out TaskPoolTask? task)
    {
        using (_lock.EnterScope())
        {
            // MinBy with the comparer returns the task that sorts first, or null when the list is
            // empty.
            task = _tasks.MinBy(queuedTask => queuedTask,
                TaskPoolTaskSchedulingComparer.Instance);
            return task != null;
        }
    }

    public bool TryDequeuePriority(out TaskPoolTask? task)
    {
        using (_lock.EnterScope())
        {
            task = _tasks.MinBy(queuedTask => queuedTask,
                TaskPoolTaskSchedulingComparer.Instance);
            if (task == null)
            {
                return false;
            }

            // TaskPoolTask does not override Equals, so this removes the same instance that MinBy
            // found.
            _tasks.Remove(task);
            return true;
        }
    }

    public void EnqueueTask(TaskPoolTask task)
    {
        using (_lock.EnterScope())
        {
            _tasks.Add(task);
        }

        // Raising the expected count keeps the completion from settling before this task finishes.
        BatchCompletion.OnAdditionalTask();
    }

    public void Cancel()
    {
        BatchCompletion.Cancel(_cancellationToken);
    }

    public int CancelQueuedTasks()
    {
        var queuedTasks = DrainQueuedTasks();
        foreach (var task in queuedTasks)
        {
            task.Cancel();
        }

        // The returned count lets the pool take these tasks off its total.
        return queuedTasks.Count;
    }

    public int FailQueuedTasks(Exception exception)
    {
        var queuedTasks = DrainQueuedTasks();
        foreach (var task in queuedTasks)
        {
            task.Fail(exception);
        }

        return queuedTasks.Count;
    }

    private List<TaskPoolTask> DrainQueuedTasks()
    {
        using (_lock.EnterScope())
        {
            var queuedTasks = _tasks.ToList();
            _tasks.Clear();
            return queuedTasks;
        }
    }
}

/// <summary>
/// Orders tasks by CompareSchedulingPriorityTo and sorts nulls after any task.
/// </summary>
internal sealed class TaskPoolTaskSchedulingComparer : IComparer<TaskPoolTask>
{
    public static TaskPoolTaskSchedulingComparer Instance { get; } = new();

    public int Compare(TaskPoolTask? x, TaskPoolTask? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (x == null)
        {
            return 1;
        }

        if (y == null)
        {
            return -1;
        }

        return x.CompareSchedulingPriorityTo(y);
    }
}
