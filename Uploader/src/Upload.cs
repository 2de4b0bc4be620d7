/*
 * Drives one file's multipart upload from asset setup to finalization. The direct, new-asset and
 * resume entry points each link the caller's token with an internal stop source. They then go
 * through UploadAssetWithRetryAsync to UploadAssetInternalAsync, which builds part batches
 * (passing in parts already uploaded), uploads them in parallel through FilePartManager, and asks
 * the backend to complete the upload with the parts' ETags. Failures go to
 * HandleUploadExceptionAsync, which sets Paused, Completed or Failed and usually rethrows. Pause
 * and CancelAsync share the stop source; CancelAsync also deletes the asset. Progress from the
 * part manager is re-raised as UploadProgress and mirrored into the public properties.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using Amazon.S3.Model;
using Common;
using Microsoft.Extensions.Logging;
using Polly.Registry;
using Uploader.Exceptions;
using Uploader.Helpers;
using Uploader.Models;
using Uploader.Services;
using Uploader.Services.Models;

namespace Uploader;

/// <summary>
/// Task-based S3 multipart uploader with CancellationToken support throughout.
/// </summary>
public class Upload : IUpload
{
    /// <summary>
    /// Linked to the constructor token; Pause and CancelAsync cancel it, and each entry point links
    /// it with its own token, so stopping it cancels every running upload path.
    /// </summary>
    private readonly CancellationTokenSource _stopUploadTokenSource;
    private readonly IUploadBackend _backend;
    private readonly ILogger<CiUploader> _uploadLogger;
    private readonly HttpClient _uploadHttpClient;
    private readonly IBandwidth _globalBandwidth;
    /// <summary>
    /// Set only by Pause and never cleared, so once paused the asset and resume entry points refuse
    /// to start.
    /// </summary>
    private bool _isStopped;
    /// <summary>
    /// Measures this upload's throughput; it is handed to FilePartManager, read by GetUploadSpeed
    /// and reset after a successful part upload.
    /// </summary>
    private readonly Bandwidth _localBandwidth;
    private readonly ITaskPool _taskPool;
    private readonly ResiliencePipelineProvider<string> _retryProvider;
    /// <summary>
    /// Passed as the batch size when batches are built; changing it afterwards does not regroup
    /// batches already built.
    /// </summary>
    public int FilePartBatchSize { get; set; } = 100;
    private List<FilePartBatch> _filePartBatches = [];

    // ReSharper disable once ConvertToPrimaryConstructor
    internal Upload(
        string filePath,
        IBandwidth globalBandwidth,
        ResiliencePipelineProvider<string> retryProvider,
        HttpClient uploadHttpClient,
        IUploadBackend backend,
        ILogger<CiUploader> uploadLogger,
        string uploadId,
        ITaskPool taskPool,
        IUploadOptimizerBandit uploaderBandit,
        CancellationToken cancellationToken = default)
    {
        _retryProvider = retryProvider;
        _uploadHttpClient = uploadHttpClient;
        _globalBandwidth = globalBandwidth;
        _backend = backend;
        _uploadLogger = uploadLogger;
        FileInfo = new FileInfo(fileName: filePath);
        FilePath = filePath;
        UploadId = uploadId;
        _taskPool = taskPool;
        UploaderBandit = uploaderBandit;
        _localBandwidth = new Bandwidth();
        _stopUploadTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token: cancellationToken);
    }

    public event EventHandler<UploadAssetCreatedEventArgs>? UploadAssetCreated;
    public event EventHandler<UploadProgressEventArgs>? UploadProgress;
    public string? UploadId { get; }
    public string? AssetId { get; set; }
    public long BytesPerSecond { get; set; }
    public long AverageBytesPerSecond { get; set; }
    public float Progress { get; set; }
    public long FileSize => FileInfo.Length;
    public long UploadedBytes { get; set; }
    public UploadStatus Status { get; private set; }
    public string FilePath { get; set; }
    public int PartCount { get; set; }
    public long PartSize { get; set; }
    public FileInfo FileInfo { get; set; }
    private IUploadOptimizerBandit UploaderBandit { get; }

    /// <summary>
    /// Uploads the file directly to S3 using provided credentials.
    /// </summary>
    public async Task UploadDirectAsync(S3UploadCredentials credentials, CancellationToken cancellationToken)
    {
        // A paused upload still ends up paused here: the linked token is already cancelled,
        // UploadAssetInternalAsync throws on it, and the catch turns that into
        // UploadPausedException.
        var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopUploadTokenSource.Token);

        // Set before the try so CancelAsync and asset deletion after a failure know which asset to
        // act on.
        AssetId = credentials.Key;

        try
        {
            Status = UploadStatus.InProgress;
            await UploadAssetWithRetryAsync(ciAssetId: credentials.Key, partCount: credentials.PartCount, partSize: credentials.PartSize, cancellationToken: linkedCancellation.Token);
        }
        catch (Exception ex)
        {
            await HandleUploadExceptionAsync(ex: ex);
        }
    }

    /// <summary>
    /// Uploads the asset, creating it if not provided.
    /// </summary>
    public async Task UploadAssetAsync(UploadAssetRequest request, CancellationToken cancellationToken)
    {
        var ctSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopUploadTokenSource.Token);

        // OnUploadPaused throws UploadPausedException outside the try, so this path never reaches
        // HandleUploadExceptionAsync and the return is not reached.
        if (ctSource.IsCancellationRequested || _isStopped)
        {
            OnUploadPaused();
            return;
        }

        try
        {
            Status = UploadStatus.Preparing;
            ctSource.Token.ThrowIfCancellationRequested();

            var response = await CreateAssetForUploadAsync(request, ctSource.Token);

            if (response == null)
            {
                throw new Exception("Failed to create asset for upload.");
            }

            Status = UploadStatus.InProgress;
            Debug.Assert(response.AssetId != null, "response.AssetId != null");
            ctSource.Token.ThrowIfCancellationRequested();
            // Debug.Assert runs only in debug builds; elsewhere a null PartCount makes .Value
            // throw InvalidOperationException, which the catch treats as a generic failure.
            Debug.Assert(response.PartCount != null, "response.PartCount != null");
            // request.PartSize here is the size recomputed inside CreateAssetForUploadAsync when
            // an asset was created.
            await UploadAssetWithRetryAsync(ciAssetId: response.AssetId, partCount: response.PartCount.Value, partSize: request.PartSize, uploadedParts: null, cancellationToken: ctSource.Token);
        }
        catch (Exception ex)
        {
            await HandleUploadExceptionAsync(ex: ex);
        }
    }

    /// <summary>
    /// Resumes upload of existing asset (continues from existing parts).
    /// </summary>
    public async Task ResumeUploadAsync(ResumeUploadRequest request, CancellationToken cancellationToken)
    {
        var ctSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopUploadTokenSource.Token);
        AssetId = request.AssetId;

        if (ctSource.IsCancellationRequested || _isStopped)
        {
            OnUploadPaused();
            return;
        }

        try
        {
            Status = UploadStatus.Preparing;
            await UploadAssetWithRetryAsync(
                ciAssetId: request.AssetId,
                partCount: request.PartCount,
                partSize: request.PartSize,
                uploadedParts: GetUploadedParts(request),
                cancellationToken: ctSource.Token);
        }
        catch (Exception ex)
        {
            await HandleUploadExceptionAsync(ex: ex);
        }
    }

    /// <summary>
    /// PartSize must be stored before the upload because UploadPartsInParallelAsync hands the
    /// property, not this argument, to FilePartManager.
    /// </summary>
    private async Task UploadAssetWithRetryAsync(string ciAssetId, int partCount, long partSize, IReadOnlyCollection<CompletedUploadPart>? uploadedParts = null, CancellationToken cancellationToken = default)
    {
        PartSize = partSize;
        PartCount = partCount;

        await UploadAssetInternalAsync(ciAssetId: ciAssetId, partCount: partCount, partSize: partSize, uploadedParts: uploadedParts, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Prefers full part records; otherwise builds records from bare part numbers, which carry no
    /// ETag; returns null when both lists are empty.
    /// </summary>
    private static IReadOnlyCollection<CompletedUploadPart>? GetUploadedParts(ResumeUploadRequest request)
    {
        if (request.UploadedParts.Count > 0)
        {
            return request.UploadedParts;
        }

        if (request.UploadedPartNumbers.Count == 0)
        {
            return null;
        }

        return request.UploadedPartNumbers
            .Select(partNumber => new CompletedUploadPart { PartNumber = partNumber })
            .ToList();
    }

    /// <summary>
    /// Returns true only for a CiApiException reporting that no parts were uploaded, logging a
    /// warning in that case; every other exception returns false.
    /// </summary>
    private bool ShouldRetryUpload(Exception exception)
    {
        if (exception is not CiApiException ciApiException)
        {
            return false;
        }

        if (!ciApiException.IsNoPartsUploadedError())
        {
            return false;
        }

        _uploadLogger.LogWarning(message: "The upload failed because no parts were uploaded. Retrying the parts upload.", new { UploadId, AssetId,
            Code=ciApiException.ErrorBody?.Code,
            Message=ciApiException.ErrorBody?.Message });

        return true;
    }

    private async Task UploadAssetInternalAsync(string ciAssetId, int partCount, long partSize, IReadOnlyCollection<CompletedUploadPart>? uploadedParts = null, CancellationToken cancellationToken = default)
    {
        AssetId = ciAssetId;

        cancellationToken.ThrowIfCancellationRequested();

        // Stored in the field because CompleteUploadAsync reads the parts' ETags from it after the
        // parallel upload.
        var filePartBatches = await BuildFilePartBatchesAsync(partCount, ciAssetId, partSize, uploadedParts, cancellationToken);
        _filePartBatches = filePartBatches;

        Status = UploadStatus.InProgress;

        cancellationToken.ThrowIfCancellationRequested();

        // All parts must finish before the backend is asked to finalize; an exception from either
        // step skips setting Completed.
        await UploadPartsInParallelAsync(filePartBatches, ciAssetId, cancellationToken: cancellationToken);

        await CompleteUploadAsync(ciAssetId, cancellationToken);

        Status = UploadStatus.Completed;
    }

    /// <summary>
    /// Cancelling the stop source cancels every token linked to it in the entry points; the task
    /// pool batch is keyed by UploadId, or an empty string when it is null, and unlike CancelAsync
    /// the asset is not deleted.
    /// </summary>
    public void Pause()
    {
        _isStopped = true;
        _stopUploadTokenSource.Cancel();
        _taskPool.CancelBatch(UploadId ?? "");
    }

    private async Task HandleUploadExceptionAsync(Exception ex)
    {
        // OnUploadPaused always throws UploadPausedException, so a cancellation never reaches the
        // checks below.
        if (ex is TaskCanceledException or OperationCanceledException)
        {
            OnUploadPaused(ex);
        }

        if (ex is CiApiException apiException)
        {
            // An already-uploaded asset counts as success: Status becomes Completed and nothing is
            // thrown.
            if (apiException.IsAssetAlreadyUploadedError())
            {
                _uploadLogger.LogWarning(message: "The upload was already completed: {@Message}. {@Extra}", ex.Message, new { UploadId, AssetId });
                Status = UploadStatus.Completed;
                return;
            }

            _uploadLogger.LogError(exception: ex,
                message: "Ci API error while uploading the file. {@Extra}", new { UploadId, AssetId, Code = apiException.ErrorBody?.Code, Message = apiException.ErrorBody?.Message, StatusCode = apiException.HttpStatusCode });
            Status = UploadStatus.Failed;

            // These three codes rethrow without deleting the asset, while any other API error
            // first tries to delete it; the as-casts leave the thrown object unchanged.
            if (apiException.ErrorBody?.Code == "InsufficientSpaceAvailable")
            {
                throw apiException as InsufficientSpaceAvailableException ?? apiException;
            }

            if (apiException.ErrorBody?.Code == "DataTransferLimitExceeded")
            {
                throw apiException as DataTransferLimitExceededException ?? apiException;
            }

            if (apiException.ErrorBody?.Code == "InvalidFileType")
            {
                throw apiException as InvalidFileTypeException ?? apiException;
            }

            await TryDeleteAssetAsync();

            throw apiException;
        }

        _uploadLogger.LogError(exception: ex, message: "An error occurred while uploading: {@Extra}", new { UploadId, AssetId });
        Status = UploadStatus.Failed;
        throw ex;
    }

    private void OnUploadPaused(Exception? ex = null)
    {
        Status = UploadStatus.Paused;
        throw new UploadPausedException(message: "The upload was paused by an external signal.");
    }

    private async Task<AssetUploadResponse?> CreateAssetForUploadAsync(UploadAssetRequest request, CancellationToken cancellationToken)
    {
        // On this path there is no backend call and no UploadAssetCreated event; the request's own
        // AssetId and PartCount are used and request.PartSize is left as given.
        if (!request.ShouldCreateAsset())
        {
            return new AssetUploadResponse { AssetId = request.AssetId, PartCount = request.PartCount };
        }

        var calculatedPartSize = FilePartHelper.GetPartSize(fileSize: FileSize, requestedPartSize: request.PartSize);
        var createRequest = new CreateAssetForUploadRequest
        {
            CreateManifest = true,
            FolderId = request.FolderId,
            Name = FileInfo.Name,
            PartSize = FilePartHelper.GetPartSize(fileSize: FileSize, requestedPartSize: request.PartSize),
            Size = FileSize
        };
        // Written back so the caller's later use of request.PartSize matches the size sent to the
        // backend.
        request.PartSize = calculatedPartSize;

        // SpaceId goes to exactly one of CatalogId or WorkspaceId.
        if (request.IsCatalog)
            createRequest.CatalogId = request.SpaceId;
        else
            createRequest.WorkspaceId = request.SpaceId;

        // The cast throws InvalidCastException if the backend does not implement ICiUploadBackend.
        var asset = request.HasAssetId()
            ? await ((ICiUploadBackend)_backend).UploadToExistingAssetAsync(assetId: request.AssetId!, request: createRequest, cancellationToken)
            : await ((ICiUploadBackend)_backend).CreateAssetForUploadAsync(request: createRequest, cancellationToken);

        AssetId = asset.AssetId;

        // Raised before the cancellation check below, so subscribers learn the new asset id even
        // if the upload is cancelled right after; a null PartCount throws here.
        UploadAssetCreated?.Invoke(sender: this, new UploadAssetCreatedEventArgs
        {
            AssetId = AssetId!,
            PartCount = asset.PartCount!.Value
        });

        cancellationToken.ThrowIfCancellationRequested();
        return asset;
    }

    private async Task<List<FilePartBatch>> BuildFilePartBatchesAsync(int partCount, string ciAssetId, long partSize, IReadOnlyCollection<CompletedUploadPart>? uploadedParts = null, CancellationToken cancellationToken = default)
    {
        var filePartHelper = new UploadBatchBuilder(_backend);
        // Duplicate part numbers keep their first record: for uploaded parts 3, 3 and 5 the
        // dictionary has keys 3 and 5, where a plain ToDictionary would throw.
        return await filePartHelper.BuildFilePartBatchesAsync(partCount: partCount, ciAssetId: ciAssetId, partSize: partSize, fileSize: FileSize, batchSize: FilePartBatchSize, uploadedParts: uploadedParts?.GroupBy(part => part.PartNumber).ToDictionary(group => group.Key, group => group.First()), cancellationToken: cancellationToken);
    }

    private async Task UploadPartsInParallelAsync(
        List<FilePartBatch> partBatches,
        string ciAssetId,
        CancellationToken cancellationToken = default)
    {
        // With no batches nothing is uploaded and the progress fields are not set to their
        // finished values.
        if (!partBatches.Any())
        {
            return;
        }

        var manager = new FilePartManager(
            httpClient: _uploadHttpClient,
            filePartBatches: partBatches,
            retryProvider: _retryProvider,
            partSize: PartSize,
            gloBandwidth: _globalBandwidth,
            taskPool: _taskPool,
            uploaderBandit: UploaderBandit,
            uploadLogger: _uploadLogger,
            backend: _backend,
            localBandwidth: _localBandwidth,
            ciAssetId: ciAssetId,
            filePath: FilePath,
            cancellationToken: cancellationToken)
            {
                UploadId = UploadId
            };

        try
        {
            // Subscribed before the upload and removed in the finally, so progress events stop
            // reaching this upload once the call ends.
            manager.OnUploadProgress += OnUploadProgressInternal;

            // OnUploadPaused throws here; the outer finally still disposes the manager.
            if (cancellationToken.IsCancellationRequested)
            {
                OnUploadPaused();
                return;
            }

            try
            {
                await manager.UploadFilePartsAsync(filePath: FilePath, cancellationToken: cancellationToken);
                // Overwrites the last progress snapshot with the finished state: full size
                // uploaded and zero speed.
                Progress = 100;
                UploadedBytes = FileSize;
                BytesPerSecond = 0;
                AverageBytesPerSecond = 0;
            }
            finally
            {
                manager.OnUploadProgress -= OnUploadProgressInternal;
            }

            // Reached only after a successful upload; on failure the bandwidth reading is kept.
            _localBandwidth.Reset();

        }
        finally
        {
            if (manager != null)
            {
                // Runs on success, pause and failure alike.
                await manager.DisposeAsync();
            }
        }
    }

    private void OnUploadProgressInternal(object sender, OverallUploadProgressArgs e)
    {
        // The event is raised before the properties are updated, so a handler that reads this
        // upload's properties still sees the previous snapshot.
        UploadProgress?.Invoke(sender: this, e: new UploadProgressEventArgs
            {
                UploadId = UploadId!,
                Progress = e.Progress,
                BytesPerSecond = e.BytesPerSecond,
                AverageBytesPerSecond = e.AverageBytesPerSecond,
                UploadedParts = e.CompletedParts.Select(UploadPartDto.FromFilePart).ToList(),
                ActiveConnections = e.ActiveConnections,
                TargetConnections = e.TargetConnections,
                UploadedBytes = e.UploadedBytes,
                SentBytes = e.SentBytes
            }
        );
        Progress = e.Progress;
        UploadedBytes = e.UploadedBytes;
        BytesPerSecond = e.BytesPerSecond;
        AverageBytesPerSecond = e.AverageBytesPerSecond;
    }

    /// <summary>
    /// completes the multipart upload. tell the backend to finalize the upload.
    /// </summary>
    private async Task CompleteUploadAsync(string ciAssetId, CancellationToken cancellationToken)
    {
        // Only complete parts with an ETag are sent, sorted ascending as S3 multipart completion
        // expects; if parts 2 and 1 are complete and 3 is not, the list is 1, 2.
        var completedPartETags = _filePartBatches
            .SelectMany(b => b.Parts)
            .Where(p => p is { IsComplete: true, ETag: not null })
            .OrderBy(p => p.PartNumber)
            .Select(p => new PartETag(p.PartNumber, p.ETag!))
            .ToList();

        await _backend.CompleteUploadAsync(ciAssetId, completedPartETags, cancellationToken);
    }
    public long GetUploadSpeed()
    {
        return _localBandwidth.Speed;
    }

    /// <summary>
    /// The stop source is cancelled first so running parts stop; with no AssetId yet there is no
    /// asset to delete, and the method returns without touching the task pool.
    /// </summary>
    public async Task CancelAsync()
    {
        await _stopUploadTokenSource.CancelAsync();

        if (string.IsNullOrWhiteSpace(AssetId)) return;

        _taskPool.CancelBatch(UploadId ?? "");

        await TryDeleteAssetAsync();
    }

    private async Task TryDeleteAssetAsync()
    {
        try
        {
            // CancellationToken.None lets deletion run even though the stop source is already
            // cancelled; failures are logged and swallowed.
            await _backend.CleanupAsync(AssetId!, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _uploadLogger.LogError(ex, "Failed to delete asset {AssetId}.", AssetId);
        }
    }
}
