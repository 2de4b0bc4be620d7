/*
 * Counts down the tasks of one batch and completes a shared Task when the count reaches zero.
 * Cancelling the given token, Cancel or Fail can settle it earlier, and whichever outcome comes
 * first stands.
 */
namespace Common;

public sealed class BatchCompletion
{
    private int _remaining;
    private readonly TaskCompletionSource _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public BatchCompletion(int total, CancellationToken cancellationToken)
    {
        _remaining = total;
        var registration = cancellationToken.Register(() => _tcs.TrySetCanceled(cancellationToken));
        // Disposes the token registration once the task settles, so the token no longer holds this
        // object's callback.
        _tcs.Task.ContinueWith(_ => registration.Dispose(), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    internal void OnAdditionalTask() => Interlocked.Increment(ref _remaining);

    // Called internally by TaskPool when a running task belonging to this batch completes,
    // fails, or is cancelled.
    internal void OneFinished()
    {
        if (Interlocked.Decrement(ref _remaining) == 0)
            _tcs.TrySetResult();
    }

    public void Cancel(CancellationToken ct) => _tcs.TrySetCanceled(ct);

    public void Fail(Exception? ex = default) => _tcs.TrySetException(
        ex ?? new Exception("A task in the batch failed. The batch failed as a result."));

    public Task Task => _tcs.Task;
}
