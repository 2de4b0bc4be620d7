/*
 * Pairs a task generator with a completion source that is settled once the generated work ends.
 * Callers can then await the batch's outcome separately from running it, while whoever runs the
 * generator reports the result through Complete, Cancel or Fail.
 */
using System;
using System.Threading.Tasks;

namespace Downloader.Helpers;

internal class BatchTask(Func<Task> generator, CancellationToken cancellationToken)
{
    private readonly CancellationToken _cancellationToken = cancellationToken;
    private readonly TaskCompletionSource<bool> _tcs = new();

    public Func<Task> Generator { get; } = generator;
    public bool IsComplete => _tcs.Task.IsCompleted;
    public bool IsFailed { get; set; }
    public Exception? Exception { get; set; }

    public void Complete()
    {
        _tcs.TrySetResult(true);
    }

    public void Cancel()
    {
        _tcs.TrySetCanceled(_cancellationToken);
    }

    /// <summary>
    /// Only the first of Complete, Cancel or Fail settles the source. A null exception is replaced
    /// by a generic one so awaiting still throws.
    /// </summary>
    public void Fail(Exception? exception)
    {
        IsFailed = true;
        Exception = exception;
        _tcs.TrySetException(exception ?? new Exception("Unknown exception"));
    }

    public async Task WhenCompleteAsync()
    {
        await _tcs.Task;
    }
}
