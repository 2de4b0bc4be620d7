/*
 * Uploads the pending parts of one file concurrently and reports progress. Each part becomes a
 * task in the shared task pool and runs through the upload-part-retry pipeline, reading its byte
 * range from one file handle opened at construction. A finished part is marked complete, passed to
 * the BatchCompleteManager and recorded in the progress tracker, while a 500 ms timer raises
 * OnUploadProgress. UploadId is not set by the constructor; its value when UploadFilePartsAsync
 * runs is the key used to queue, cancel and remove the tasks, and DisposeAsync closes the file
 * handle.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using Polly.Registry;
using Uploader.Helpers;
using Uploader.Models;

namespace Uploader.Services;

internal class FilePartManager : IAsyncDisposable
{
    /// <summary>
    /// The global meter is also handed to UploadHelper and supplies the speed fed to the bandit;
    /// the local meter below measures only this file's parts.
    /// </summary>
    private readonly IBandwidth _globalBandwidth;
    private readonly ILogger<CiUploader> _uploadLogger;

    private Timer _progressTimer;
    private readonly Bandwidth _localBandwidth;
    private readonly BatchCompleteManager _batchCompleteManager;
    private readonly IUploadBackend _backend;
    private readonly SafeFileHandle _fileHandle;

    private double AvgTimeWaitingForPartHash = 0;
    private long HashSampleCount = 0;
    private double MaxTimeWaitingForHash = 0;
    private double MinTimeWaitingForHash;
    private readonly ResiliencePipelineProvider<string> _retryProvider;

    public FilePartManager(
        HttpClient httpClient,
        List<FilePartBatch> filePartBatches,
        ResiliencePipelineProvider<string> retryProvider,
        long partSize,
        IBandwidth gloBandwidth,
        ITaskPool taskPool,
        IUploadOptimizerBandit uploaderBandit,
        ILogger<CiUploader> uploadLogger,
        IUploadBackend backend,
        Bandwidth localBandwidth,
        string ciAssetId,
        string filePath,
        CancellationToken cancellationToken)
    {
        _globalBandwidth = gloBandwidth;
        _uploadLogger = uploadLogger;
        _taskPool = taskPool;
        UploadHelper = new UploadHelper(_globalBandwidth, httpClient);
        // Parts already marked complete seed the tracker, so with 10 parts of which 4 are
        // complete, progress starts from those 4 rather than from zero.
        var parts = filePartBatches.GetAllParts();
        var totalParts = parts.Count;
        var completedParts = parts.Where(x => x.IsComplete).ToList();
        ProgressTracker = new UploadProgressTracker(totalParts, completedParts);
        UploaderBandit = uploaderBandit;
        FilePartBatches = filePartBatches;
        _localBandwidth = localBandwidth;
        AssetId = ciAssetId;
        _backend = backend;
        // The batch manager gets this constructor's token, not the one later passed to
        // UploadFilePartsAsync; the file is then opened read-only with FileShare.Read, so other
        // readers may open it while writers are refused until DisposeAsync, and a missing file
        // makes the constructor throw.
        _batchCompleteManager = new BatchCompleteManager(
            backend,
            retryProvider,
            uploadLogger,
            filePartBatches,
            ciAssetId,
            cancellationToken);
        
        // Open file handle for uploading
             _fileHandle = File.OpenHandle(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    FileOptions.SequentialScan | FileOptions.Asynchronous,
                    0);
        _retryProvider = retryProvider;
    }

    public List<FilePartBatch> FilePartBatches { get; set; }
    public UploadHelper UploadHelper { get; set; }
    public UploadProgressTracker ProgressTracker { get; set; }
    public IUploadOptimizerBandit UploaderBandit { get; set; }
    public string UploadId { get; set; }
    public string AssetId { get; set; }

    public float Speed => _localBandwidth.Speed;
    private ITaskPool _taskPool { get; set; }

    public event EventHandler<OverallUploadProgressArgs> OnUploadProgress;
    private int CurrentConnections => _taskPool.RunningTasks;

    private int TargetConnections => _taskPool.TargetRunningTasks;


    public async Task UploadFilePartsAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // A linked source lets this method cancel its own part tasks on failure without cancelling
        // the caller's token, while still stopping when the caller cancels.
        using var uploadCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var uploadCancellationToken = uploadCancellation.Token;

        try
        {
            var filePartsToUpload = FilePartBatches.GetPendingParts();

            // With nothing pending it returns before the timer starts, so no progress event is
            // raised.
            if (filePartsToUpload.Count == 0)
            {
                return;
            }

            StartProgressTimer(uploadCancellationToken);
            var tasks = new List<TaskPoolTask>();
            // Parts are queued by ascending part number, for example pending 7, 2, 5 become 2, 5,
            // 7.
            filePartsToUpload.Sort((a, b) => a.PartNumber.CompareTo(b.PartNumber));
            foreach (var part in filePartsToUpload)
            {
                var task = new TaskPoolTask(
                    () => UploadFilePartAsync(filePath, part, uploadCancellationToken),
                    uploadCancellationToken,
                    0,
                    0);
                tasks.Add(task);
            }

            uploadCancellationToken.ThrowIfCancellationRequested();
            var batchCompletion = _taskPool.AddTasks(UploadId, tasks, uploadCancellationToken);


            try
            {
                await batchCompletion.Task;

                StopProgressTimer();

                // Parts skip their work silently once the token is cancelled, so a cancelled batch
                // can finish normally and is turned into TaskCanceledException here instead of
                // counting as success.
                if (uploadCancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException("Upload was cancelled");
                }

                // Waits for the batch completion calls before the final progress event, so that
                // event can include the last completed parts.
                await _batchCompleteManager.WhenCompleteAsync();
                OnProgress(uploadCancellationToken);
            }
            catch (Exception ex) when (ex is not (TaskCanceledException or OperationCanceledException))
            {
                // On a failure other than cancellation, cancelling the linked token stops the
                // other parts in flight and the pool is told to cancel the batch before the
                // exception propagates.
                await uploadCancellation.CancelAsync();

                _taskPool.CancelBatch(UploadId);

                throw;
            }
            finally
            {
                // Runs on success, failure and cancellation alike; the timer is stopped again
                // because a failure can skip the earlier call, and a second call finds null and
                // does nothing.
                _taskPool.RemoveBatch(UploadId);
                StopProgressTimer();
            }
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            // Cancellation passes through unlogged; only other errors are logged below with the
            // asset ID.
            throw;
        }
        catch (Exception ex)
        {
            _uploadLogger.LogError(ex, $"Error when uploading parts: {ex.Message}. Asset ID: {AssetId}");

            throw;
        }
    }

    private async Task UploadFilePartAsync(string filePath, FilePart part,
        CancellationToken externalCancellationToken = default)
    {
        try
        {
            // The callback runs once per attempt, so an exception escaping ExecuteAsync means the
            // pipeline has stopped retrying.
            var pipeline = _retryProvider.GetPipeline("upload-part-retry");
            await pipeline.ExecuteAsync(
                async ct => { await UploadFilePartDataAsync(filePath, part, ct); },
                externalCancellationToken);
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _uploadLogger.LogError(ex,
                $"Failed to upload part {part.PartNumber}. {ex.Message}. All retry attempts have been exhausted and the upload will fail. Asset ID: {AssetId}");
            throw;
        }
    }

    private async Task UploadFilePartDataAsync(string filePath, FilePart part,
        CancellationToken cancellationToken = default)
    {
        // An attempt starting after cancellation returns normally without uploading or marking the
        // part, so the pipeline does not retry it; the check after the batch finishes reports the
        // cancellation.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Progress<T> invokes the callback on the synchronization context captured here, or on
            // the thread pool when there is none.
            var progress = new Progress<PartUploadProgressInfo>(e =>
            {
                OnPartUploadProgress(e, part);
            });

            // Called before every attempt, so a retry uses whatever URL the backend leaves on the
            // part.
            await _backend.RefreshPartUrlAsync(part, cancellationToken);

            // StartOffset and Size must be set; a null value throws InvalidOperationException,
            // which is handled like any other upload error below.
            var eTag = await UploadHelper.UploadFilePartAsync(
                part.UploadUrl,
                _fileHandle,
                part.StartOffset!.Value,
                part.Size!.Value,
                progress,
                cancellationToken);

            CompletePart(part, eTag, cancellationToken);
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _uploadLogger.LogWarning(ex, $"Error when uploading part {part.PartNumber}: {ex.Message} - will be retried");
            // The bandit records a failure at the connection count in use, alongside the speed
            // samples taken during progress.
            UploaderBandit.RecordFailure(CurrentConnections);
            // Re-throw so the retry pipeline sees it and retries
            throw;
        }
    }

    private void CompletePart(FilePart part, string eTag, CancellationToken cancellationToken)
    {
        // The ETag and flag are set first so the batch manager and tracker receive a part already
        // marked complete.
        part.Progress = 100;
        part.IsComplete = true;
        part.ETag = eTag;
        _batchCompleteManager.CompletePart(part, cancellationToken);
        ProgressTracker.AddCompletedPart(part);
    }

    private void OnPartUploadProgress(PartUploadProgressInfo @event, FilePart part)
    {
        // TransferredBytes is added to the meters while TotalUploadedBytes replaces the part's
        // count, so the first is used as an increment and the second as a running total.
        _localBandwidth.RecordTransferredBytes(@event.TransferredBytes);
        var speed = _globalBandwidth.Speed;
        // The bandit gets the global speed, so it relates total throughput, not this file's alone,
        // to the current connection count.
        UploaderBandit.RecordSample(speed, CurrentConnections);

        part.Progress = @event.Progress;
        part.UploadedBytes = @event.TotalUploadedBytes;

        ProgressTracker.AddSentBytes(@event.TransferredBytes);
    }

    private void StartProgressTimer(CancellationToken cancellationToken)
    {
        // Fires at once and then every 500 ms on a thread-pool thread, each tick building a full
        // progress event.
        _progressTimer = new Timer(
            _ => OnProgress(cancellationToken),
            null,
            0,
            500);
    }

    private void StopProgressTimer()
    {
        _progressTimer?.Dispose();
        _progressTimer = null;
    }

    
    private void OnProgress(CancellationToken cancellationToken)
    {
        var speed = _localBandwidth.Speed;
        var averageSpeed = _localBandwidth.AverageSpeed;
        var progress = ProgressTracker.Progress;
        var uploadedBytes = ProgressTracker.CompletedSize;
        var newCompletedParts = ProgressTracker.FlushCompletedParts();
        // The flag keeps any part from appearing in more than one event's CompletedParts, even if
        // the tracker returns it again.
        var notCompletedParts = newCompletedParts.Where(x => !x.IsReportedAsComplete).ToList();
        foreach (var part in notCompletedParts)
        {
            part.IsReportedAsComplete = true;
        }

        // UploadedBytes comes from the tracker's CompletedSize, while SentBytes sums every
        // progress increment, including bytes from attempts that failed and were retried.
        var args = new OverallUploadProgressArgs
        {
            AssetId = AssetId,
            Progress = progress,
            UploadedBytes = uploadedBytes,
            SentBytes = ProgressTracker.SentBytes,
            BytesPerSecond = speed,
            AverageBytesPerSecond = averageSpeed,
            CompletedParts = notCompletedParts,
            ActiveConnections = CurrentConnections,
            TargetConnections = TargetConnections
        };

        OnUploadProgress?.Invoke(this, args);
    }

    public async ValueTask DisposeAsync()
    {
        if (_progressTimer != null)
        {
            await _progressTimer.DisposeAsync();
        }

        // Releases the file handle opened in the constructor.
        _fileHandle.Dispose();
    }
}
