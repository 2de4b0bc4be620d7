/*
 * Tracks which parts of each batch are finished and asks the backend to finalize a batch once it
 * is ready. Batches are kept in a concurrent dictionary keyed by BatchNumber. CompletePart marks a
 * part done and, when the batch is ready and its lock is won, starts CompleteBatchAsync without
 * awaiting it. CompleteBatchAsync calls the backend through a retry pipeline and then settles the
 * batch's BatchCompleteSignal as done, cancelled or faulted. WhenCompleteAsync hands every batch
 * to WhenAllCompleteAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Polly.Registry;
using Uploader.Models;
using Uploader.Services.Models;

namespace Uploader.Services;

[SuppressMessage("Performance", "CA1848:Use the LoggerMessage delegates", Justification = "<Pending>")]
[SuppressMessage("Critical Bug", "S2095:Resources should be disposed", Justification = "<Pending>")]
internal class BatchCompleteManager
{
    private readonly long _assetId;
    private readonly string _ciAssetId;
    private readonly IUploadBackend _backend;
    private readonly ResiliencePipelineProvider<string> _retryProvider;
    private readonly ILogger<CiUploader> _uploadLogger;
    private readonly ConcurrentDictionary<int, FilePartBatch> _batches;

    /// <summary>
    /// Initializes the batch complete manager, completes initial batches if needed.
    /// </summary>
    public BatchCompleteManager(IUploadBackend backend, ResiliencePipelineProvider<string> retryProvider, ILogger<CiUploader> uploadLogger, List<FilePartBatch> batches, string ciAssetId, CancellationToken cancellationToken)
    {
        _backend = backend;
        _retryProvider = retryProvider;
        _uploadLogger = uploadLogger;
        // Keys batches by BatchNumber; ToDictionary throws ArgumentException if two batches share
        // a number, so batch numbers must be unique.
        _batches = new ConcurrentDictionary<int, FilePartBatch>(batches.ToDictionary(batch => batch.BatchNumber, batch => batch));
        _ciAssetId = ciAssetId;

        // Runs last so every field the completion path reads is already set; batches that are
        // ready at construction get their completion started without waiting for a part to finish.
        CreateInitialBatchCompleteTasks(batches, cancellationToken);
    }

    public void CompletePart(FilePart part, CancellationToken cancellationToken)
    {
        // Throws KeyNotFoundException if the part's batch number was not among the batches given
        // to the constructor.
        var batch = _batches[part.BatchNumber];
        batch.CompletePart(part.PartNumber);

        // Because && short-circuits, the lock is tried only once the batch reports it is ready;
        // the returned task is not awaited, so its outcome reaches callers only through the
        // batch's BatchCompleteSignal.
        if (batch.ShouldCompleteBatch() && batch.AcquireBatchCompleteLock())
        {
            _ = CompleteBatchAsync(batch: batch, cancellationToken: cancellationToken);
        }
    }

    public Task WhenCompleteAsync()
    {
        return _batches.Values.WhenAllCompleteAsync();
    }

    private async Task CompleteBatchAsync(FilePartBatch batch, CancellationToken cancellationToken)
    {
        // An early return here marks the signal as cancelled, so WhenCompleteAsync does not wait
        // on that batch.
        if (cancellationToken.IsCancellationRequested)
        {
            batch.BatchCompleteSignal.TrySetCanceled();
            return;
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (_uploadLogger.IsEnabled(LogLevel.Debug))
            _uploadLogger.LogDebug($"Completing batch {batch.BatchNumber} with {batch.PartCount} parts");

        // A null or empty id throws here, before the retry pipeline or the backend is touched.
        if (string.IsNullOrEmpty(_ciAssetId))
        {
            _uploadLogger.LogError($"CiAssetId is not set. Cannot complete batch {batch.BatchNumber}");
            throw new InvalidOperationException("CiAssetId is not set.");
        }

        // The provider must have a pipeline registered under this key; Polly's GetPipeline throws
        // otherwise.
        var retryPipeline = _retryProvider.GetPipeline("upload-part-retry");

        try
        {
            // The pipeline passes its own token into the callback, so cancellation during a call
            // or a retry wait surfaces as OperationCanceledException and is handled by the first
            // catch.
            await retryPipeline.ExecuteAsync(async token =>
            {
                await _backend.CompleteBatchAsync(uploadId: _ciAssetId, new CompleteBatchUploadRequest
                {
                    PartNumbers = batch.PartNumbers.ToList()
                }, token);
            }, cancellationToken);

            batch.BatchCompleteSignal.TrySetResult();
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            _uploadLogger.LogWarning(message: "Batch {@BatchNumber} was cancelled. {@Extra}", batch.BatchNumber, new { _assetId, _ciAssetId, BatchNumber = batch.BatchNumber });
            batch.BatchCompleteSignal.TrySetCanceled();
        }
        catch (Exception ex)
        {
            _uploadLogger.LogWarning(exception: ex, message: "Error when completing batch. This can happen because the batch was already completed. {@Extra}", new { _assetId, _ciAssetId, BatchNumber = batch.BatchNumber, Exception = ex });
            batch.BatchCompleteSignal.SetException(ex);
        }

        sw.Stop();

        if (_uploadLogger.IsEnabled(LogLevel.Debug))
            _uploadLogger.LogDebug($"Completed batch {batch.BatchNumber} in {sw.Elapsed.Milliseconds} milliseconds");
    }

    private void CreateInitialBatchCompleteTasks(List<FilePartBatch> batches, CancellationToken cancellationToken)
    {
        var initialCompleteBatches = batches
            .Where(batch => batch.ShouldCompleteBatch())
            .ToList();

        foreach (var batch in initialCompleteBatches)
        {
            _ = CompleteBatchAsync(batch: batch, cancellationToken: cancellationToken);
        }
    }
}
