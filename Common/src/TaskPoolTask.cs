/*
 * A unit of queued work. It holds a generator that creates the Task to run, a token checked before
 * running, and scheduling keys. It also holds a completion source that the pool settles, so
 * callers can await the outcome through WhenCompleteAsync. Tasks are ordered by priority, then
 * tie-breaker, then queue sequence, with lower values first.
 */
using System.Threading;

namespace Common;

public class TaskPoolTask
{
    private readonly TaskCompletionSource<bool> _taskCompleteSource;
    public TaskPoolTask(
        Func<Task> generator,
        CancellationToken cancellationToken,
        long schedulingPriority = 0,
        long schedulingPriorityTieBreaker = 0)
    {
        Generator = generator;
        // Continuations run asynchronously, so awaiting code never runs inline on the thread that
        // settles the task, which in some paths holds the pool's lock.
        _taskCompleteSource = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationToken = cancellationToken;
        SchedulingPriority = schedulingPriority;
        SchedulingPriorityTieBreaker = schedulingPriorityTieBreaker;
    }

    public Func<Task> Generator { get; }

    public bool IsComplete => _taskCompleteSource.Task.IsCompleted;

    public bool IsFailed { get; set; }

    public Exception? Exception { get; set; }

    public CancellationToken CancellationToken { get; }

    internal long SchedulingPriority { get; }

    internal long SchedulingPriorityTieBreaker { get; }

    internal long QueueSequence { get; private set; }

    internal void AssignQueueSequence(long sequence)
    {
        QueueSequence = sequence;
    }

    internal int CompareSchedulingPriorityTo(TaskPoolTask other)
    {
        var priorityComparison = SchedulingPriority.CompareTo(other.SchedulingPriority);
        if (priorityComparison != 0)
        {
            return priorityComparison;
        }

        var tieBreakerComparison =
            SchedulingPriorityTieBreaker.CompareTo(other.SchedulingPriorityTieBreaker);
        if (tieBreakerComparison != 0)
        {
            return tieBreakerComparison;
        }

        // Example: two tasks with priority 1 and tie-breaker 0 are ordered by sequence, so a task
        // with sequence 5 runs before one with 9.
        return QueueSequence.CompareTo(other.QueueSequence);
    }

    public void Complete()
    {
        _taskCompleteSource.TrySetResult(true);
    }

    public void Cancel()
    {
        _taskCompleteSource.TrySetCanceled(CancellationToken);
    }

    public void Fail(Exception? exception)
    {
        // IsFailed and Exception are set even when the task has already settled; the completion
        // itself keeps its first outcome.
        IsFailed = true;
        Exception = exception;
        _taskCompleteSource.TrySetException(exception ?? new Exception("Unknown exception"));
    }

    public async Task WhenCompleteAsync()
    {
        await _taskCompleteSource.Task;
    }
}
