using System.Collections.Concurrent;
using Downloader.Models;
using Domain.Enums;
using Uploader;

namespace Application.Services;

// Represents real-time bandwidth usage information for a running transfer operation.
public class BandwidthStats
{
    // Current transfer rate in bytes per second.
    public long Speed { get; set; }

    // Total size of the transfer in bytes.
    public long Size { get; set; }

    // Number of bytes completed so far.
    public long CompletedSize { get; set; }

    // Number of bytes still remaining to transfer.
    public long RemainingSize => Size - CompletedSize;

    // Estimated time remaining until completion based on remaining bytes and current speed.
    public TimeSpan EstimatedTimeRemaining => Speed > 0 ? TimeSpan.FromSeconds((double)RemainingSize / Speed) : TimeSpan.MaxValue;
}

/// <summary>
/// Tracks the live transfers of one batch. Its collection is a concurrent dictionary, so transfers
/// can be added or removed while the batch is being paused or cancelled.
/// </summary>
public class RunningBatch
{
    public long Id { get; set; }

    // Current transfer rate of the batch in bytes per second.
    public long Speed { get; set; }

    // Snapshot of all transfers currently running in this batch.
    public IReadOnlyDictionary<long, TransferInfo> RunningTransfers => _runningTransfers;

    // Gets the number of running download transfers.
    public int RunningDownloadCount => _runningTransfers.Values.Count(t => t.Direction == TransferDirection.Download);

    // Gets the number of running upload transfers.
    public int RunningUploadCount => _runningTransfers.Values.Count(t => t.Direction == TransferDirection.Upload);

    // Pauses all active transfers in this running batch.
    public async Task PauseAsync(CancellationToken cancellationToken)
    {
        // All pauses are requested first and the completions awaited afterwards, so the transfers
        // stop in parallel rather than one after another.
        var pauseTasks = new List<Task>();
        var completionTasks = new List<Task>();

        // For each transfer in this running batch
        foreach (var transfer in _runningTransfers.Values)
        {
            // Prepare the task to pause the transfer
            pauseTasks.Add(transfer.RunningTransfer.PauseAsync(cancellationToken));
            // This waits until the transfer's completion source is set. If a paused transfer never
            // sets it, PauseAsync does not return.
            completionTasks.Add(transfer.RunningTransfer.CompletionSource.Task);
        }

        // Run the tasks to pause all transfers
        await Task.WhenAll(pauseTasks);

        // Wait for the transfers to complete
        await Task.WhenAll(completionTasks);
    }

    // Cancels all active transfers in this running batch.
    public async Task CancelAsync(CancellationToken cancellationToken)
    {
        var cancelTasks = new List<Task>();
        var completionTasks = new List<Task>();

        // For each transfer in this running batch
        foreach (var transfer in _runningTransfers.Values)
        {
            // Prepare the task to cancel the transfer
            cancelTasks.Add(transfer.RunningTransfer.CancelAsync(cancellationToken));
            // Cancellation only counts as finished once each transfer has set its completion
            // source.
            completionTasks.Add(transfer.RunningTransfer.CompletionSource.Task);
        }

        // Run the tasks to cancel all transfers
        await Task.WhenAll(cancelTasks);

        // Wait for the transfers to complete
        await Task.WhenAll(completionTasks);
    }

    // Adds a newly started transfer to the running transfer collection.
    public void AddTransfer(TransferInfo transferInfo)
    {
        // A duplicate id is ignored, and the first entry is kept.
        _runningTransfers.TryAdd(transferInfo.Id, transferInfo);
    }

    // Removes a transfer from the running transfer collection when it finishes or is cancelled.
    public void RemoveTransfer(long transferId)
    {
        // Removing an unknown id does nothing.
        _runningTransfers.TryRemove(transferId, out _);
    }

    // Attempts to retrieve runtime information for a running transfer.
    public bool TryGetTransfer(long transferId, out TransferInfo? transferInfo)
    {
        return _runningTransfers.TryGetValue(transferId, out transferInfo);
    }

    // Stores all currently running transfers indexed by transfer id.
    private readonly ConcurrentDictionary<long, TransferInfo> _runningTransfers = new();
}

/// <summary>
/// Exactly one of the download or upload is set, depending on which constructor was used.
/// </summary>
public class RunningTransfer : IRunningTransfer
{
    // Abstraction wrapping either a download or an upload in a single API
    private readonly IDownload? _download;
    private readonly IUpload? _upload;

    public RunningTransfer(IDownload download)
    {
        _download = download;
    }

    public RunningTransfer(IUpload upload)
    {
        _upload = upload;
    }


    // Completion source used by queue consumers to await transfer completion.
    public required TaskCompletionSource CompletionSource { get; init; }

    // No cancellation while Uploader and Downloader don't support PauseAsync()
    public Task PauseAsync(CancellationToken cancellationToken)
    {
        // The pause is synchronous. The cancellation token is not used here.
        if (_download != null)
        {
            _download.Pause();
        }
        else
        {
            // Non-null because the constructors always set one of the two fields.
            _upload!.Pause();
        }

        return Task.CompletedTask;
    }

    public async Task CancelAsync(CancellationToken cancellationToken)
    {
        if (_download != null)
        {
            await _download.CancelAsync();
        }
        else if (_upload != null)
        {
            await _upload.CancelAsync();
        }
    }
}

// Contains runtime information for an actively executing transfer operation.
public class TransferInfo : BandwidthStats
{
    // Unique identifier of the transfer.
    public required long Id { get; set; }

    // Identifier of the batch currently running this transfer.
    public required long BatchId { get; set; }

    // Transfer direction indicating whether the operation uploads or downloads data.
    public required TransferDirection Direction { get; set; }

    // Running transfer handle used to pause, cancel, or track completion of the transfer.
    public required IRunningTransfer RunningTransfer { get; set; }
}

/// <summary>
/// Identifies the outcome of a bounded trim operation.
/// </summary>
/// <remarks>
/// A request can complete normally or stop with a shutdown or timeout condition. Ordered
/// identifier lists make the result easy to render or compare.
/// </remarks>
/// <param name="RequestedTransferIds">
/// The ordered transfer identifiers the operation was asked to stop.
/// </param>
/// <param name="CompletedTransferIds">
/// The requested identifiers that reached completion before the operation ended.
/// </param>
/// <param name="TimedOutTransferIds">
/// The requested identifiers that remained active when the trim timeout expired.
/// </param>
public sealed record TransferTrimResult(
    IReadOnlyList<long> RequestedTransferIds,
    IReadOnlyList<long> CompletedTransferIds,
    IReadOnlyList<long> TimedOutTransferIds)
{
    /// <summary>
    /// Gets the number of identifiers included in this trim request.
    /// </summary>
    /// <returns>
    /// The number of requested transfer identifiers.
    /// </returns>
    public int RequestedCount => RequestedTransferIds.Count;

    /// <summary>
    /// Gets the number of requested identifiers that finished before trimming ended.
    /// </summary>
    /// <returns>
    /// The number of successfully completed trim targets.
    /// </returns>
    public int CompletedCount => CompletedTransferIds.Count;

    /// <summary>
    /// Gets the number of requested identifiers that remained active when the trim timeout
    /// expired.
    /// </summary>
    /// <returns>
    /// The number of trim targets still outstanding after the timeout.
    /// </returns>
    public int TimedOutCount => TimedOutTransferIds.Count;
}

/// <summary>
/// Owns one active transfer slot until the implementation disposes it or reports completion.
/// </summary>
/// <remarks>
/// Disposal or an explicit completion release reservation accounting.
/// </remarks>
public sealed class ActiveTransferLease : IDisposable
{
    /// <summary>
    /// Completion is reported to the tracker exactly once, by whichever of Complete or Dispose runs
    /// first.
    /// </summary>
    private readonly TransferTracker _tracker;
    private readonly ActiveTransferState _state;
    private int _completed;

    internal ActiveTransferLease(TransferTracker tracker, ActiveTransferState state)
    {
        _tracker = tracker;
        _state = state;
    }

    /// <summary>
    /// Gets the transfer line identifier owned by this lease.
    /// </summary>
    public long ItemId => _state.ItemId;

    /// <summary>
    /// Gets the batch identifier containing the leased transfer.
    /// </summary>
    public long BatchId => _state.BatchId;

    /// <summary>
    /// Gets the transfer direction associated with this lease.
    /// </summary>
    public TransferDirection Direction => _state.Direction;

    /// <summary>
    /// Gets the cancellation token that reports a requested transfer requeue.
    /// </summary>
    public CancellationToken RequeueToken => _state.RequeueToken;

    /// <summary>
    /// Gets whether the tracker asked the leased transfer to return to waiting.
    /// </summary>
    public bool IsRequeueRequested => _state.IsRequeueRequested;

    /// <summary>
    /// Marks the leased transfer complete and releases its reservation once.
    /// </summary>
    /// <remarks>
    /// Additional calls and later disposal are ignored after the first completion.
    /// </remarks>
    /// <param name="result">
    /// The execution outcome used to select success, failure, retry, or ignore recovery.
    /// </param>
    public void Complete(TransferExecutionResult result)
    {
        // The first caller wins. Later calls, including the Failed result from Dispose, are
        // ignored.
        if (Interlocked.Exchange(ref _completed, 1) == 1)
        {
            return;
        }

        _tracker.CompleteActiveTransfer(_state, result);
    }

    /// <summary>
    /// Releases an incomplete lease as failed unless completion was already reported.
    /// </summary>
    /// <remarks>
    /// This is the safety path for exceptions, cancellation, and mismatched transport outcomes.
    /// It does not override an earlier <see cref="Complete"/> call.
    /// </remarks>
    public void Dispose()
    {
        // Using Dispose after Complete does nothing, so the outcome is reported only once.
        Complete(TransferExecutionResult.Failed);
    }
}

/// <summary>
/// Retains lease-owned state for one transfer item after reservation begins.
/// </summary>
/// <remarks>
/// The private token source is separate from the caller shutdown token. Completion is race-safe
/// because disposal, explicit completion, and trim timeout handling may converge on the same
/// instance.
/// </remarks>
internal sealed class ActiveTransferState
{
    /// <summary>
    /// Each transfer has its own source, so a requeue cancels only this transfer and leaves the
    /// shutdown token alone.
    /// </summary>
    private readonly CancellationTokenSource _requeueTokenSource = new();
    /// <summary>
    /// Continuations run asynchronously, so code waiting on the task does not run inline on the
    /// thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource<TransferExecutionResult> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private int _requeueRequested;

    public required long ItemId { get; init; }
    public required long BatchId { get; init; }
    public required TransferDirection Direction { get; init; }
    public required long Sequence { get; init; }

    public CancellationToken RequeueToken => _requeueTokenSource.Token;

    public bool IsRequeueRequested => Volatile.Read(ref _requeueRequested) == 1;

    public bool IsCompleted => _completion.Task.IsCompleted;

    public Task<TransferExecutionResult> CompletionTask => _completion.Task;

    public void RequestRequeue()
    {
        // A completed transfer, or a second request, does not cancel the token again.
        if (IsCompleted || Interlocked.Exchange(ref _requeueRequested, 1) == 1)
        {
            return;
        }

        // The source is not disposed here, so the token stays usable after the cancel.
        _requeueTokenSource.Cancel();
    }

    public void Complete(TransferExecutionResult result)
    {
        // Trim timeout and lease disposal can race at the final wait boundary. The first
        // terminal result gets applied; the later lease disposal observes a completed owner.
        _completion.TrySetResult(result);
    }
}
