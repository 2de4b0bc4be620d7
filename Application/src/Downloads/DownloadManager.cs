/*
 * Runs one batch item's file download through the external downloader and maps the outcome onto
 * the item's status and a TransferExecutionResult. DownloadAssetAsync keeps the item in the
 * save-state buffer for the whole attempt. The internal method then opens an active-transfer
 * lease, joins the pause token with the lease's requeue token, and starts or resumes the download.
 * Progress events copy byte counts and speed onto the item and pass finished parts to the part
 * manager. A stopped run ends as requeued, paused, canceled, short of storage or failed; only the
 * storage case publishes a notification, after the lease is completed.
 */
using Domain.Entities;
using Domain.Enums;
using Downloader;
using Downloader.Exceptions;
using Downloader.Models;
using Downloader.Services;
using Application.Events.Transfers;
using Application.Services;
using Application.Users;
using Application.Workers;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.Downloads;

/// <summary>
/// Holds no fields of its own, so all per-download state lives on the BatchItem and the lease.
/// </summary>
public class DownloadManager(ICiDownloader downloader, ISaveTransferStateBuffer saveTransferBuffer,  ITransferPartManager partManager, ITransferTracker transferTracker, IMediator mediator, ICurrentUser user, ILogger<DownloadManager> logger)
    : IDownloadManager
{
    public async Task<TransferExecutionResult> DownloadAssetAsync(BatchItem asset, List<int> completedPartNumbers, CancellationToken pauseToken, CancellationToken cancelToken)
    {
        try
        {
            saveTransferBuffer.AddTransfer(asset);

            return await DownloadAssetInternalAsync(asset, completedPartNumbers, pauseToken, cancelToken);
        }
        finally
        {
            // Runs whether the internal call returns or throws, so the buffer stops tracking the
            // item once the attempt ends.
            saveTransferBuffer.RemoveTransfer(asset);
        }
    }

    private async Task<TransferExecutionResult> DownloadAssetInternalAsync(BatchItem asset, List<int> completedPartNumbers, CancellationToken pauseToken, CancellationToken cancelToken)
    {
        // Disposed at method exit. Complete must still be called explicitly, both on the early
        // return and in the finally below.
        using var activeTransfer = transferTracker.RegisterActiveTransfer(asset.Id, asset.BatchId, asset.Direction);
        // A pause, or a requeue request on the lease, cancels transferCancelToken. The caller's
        // cancelToken goes to the downloader as a separate argument.
        using var transferCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(pauseToken, activeTransfer.RequeueToken);
        var transferCancelToken = transferCancellationTokenSource.Token;
        // Starts as Failed, so the no-URL exit and any path that never reassigns it report
        // failure.
        var finalResult = TransferExecutionResult.Failed;
        // Held until after the finally, so the event is published only once the lease has
        // completed.
        Application.Events.Transfers.TransferInsufficientStorage? transferInsufficientStorage = null;

        asset.TransferStatus = TransferStatus.InProgress;

        // This exit comes before the try, so the finally below does not run; that is why Complete
        // is called here directly.
        if (string.IsNullOrWhiteSpace(asset.DownloadUrl))
        {
            logger.LogError("Asset {AssetId} does not have a download URL.", asset.Id);
            asset.Fail();
            activeTransfer.Complete(finalResult);
            return finalResult;
        }

        var download = downloader.CreateFileDownload(new DownloadFileRequest
        {
            DownloadId = asset.Id.ToString(),
            Address = asset.DownloadUrl,
            FileName = asset.Name,
            FolderPath = Path.GetDirectoryName(asset.Path),
            FileSize = asset.Size,
            OverrideExistingFile = asset.OverrideExistingFile
        });

        // Kept in a variable so the finally can unsubscribe this exact delegate.
        EventHandler<DownloadProgressEventArgs> progressHandler = (sender, e) => DownloadProgress(e, asset);
        download.DownloadProgress += progressHandler;

        // A download that started before goes on in its own file, even with no part recorded yet.
        var startedBefore = asset.StartedOn != null;
        // Read before being overwritten, so any later attempt on this item takes the resume path.
        asset.StartedOn = DateTime.UtcNow;

        try
        {
            if (completedPartNumbers.Any() || startedBefore)
            {
                await download.ResumeAsync(completedPartNumbers, transferCancelToken, cancelToken);
            }
            else
            {
                await download.StartAsync(transferCancelToken, cancelToken);
            }

            // The URL is cleared, the whole size is counted as transferred, and the completion
            // time equals the transfer time.
            asset.DownloadUrl = null;
            asset.TransferredSize = asset.Size;
            asset.TransferredOn = DateTime.UtcNow;
            asset.CompletedOn = asset.TransferredOn;
            asset.TransferStatus = TransferStatus.Completed;
            finalResult = TransferExecutionResult.Completed;
            return finalResult;
        }
        catch (Exception exception) when (exception is DownloadPausedException or DownloadCancelledException)
        {
            finalResult = ResolveStoppedTransferResult(asset, activeTransfer, pauseToken, cancelToken);
            return finalResult;
        }
        catch (OperationCanceledException) when (ShouldRequeue(activeTransfer, pauseToken, cancelToken))
        {
            finalResult = RequeueTransfer(asset);
            return finalResult;
        }
        catch (OperationCanceledException) when (pauseToken.IsCancellationRequested || cancelToken.IsCancellationRequested)
        {
            finalResult = MarkPausedOrCanceled(asset, pauseToken, cancelToken);
            return finalResult;
        }
        catch (Exception exception) when (IsDownloadInsufficientStorageException(exception))
        {
            logger.LogWarning(exception, "Insufficient storage for downloading asset {CiId}", asset.CiId);
            asset.Pause();
            asset.ErrorCode = "InsufficientSpaceAvailable";
            asset.ErrorMessage = exception.Message;
            asset.FailureReasonCode = TransferReasonCode.InsufficientStorageAvailable;
            transferInsufficientStorage = new Application.Events.Transfers.TransferInsufficientStorage
            {
                BatchId = asset.BatchId,
                BatchItemId = asset.Id,
                Name = asset.Name,
                Direction = asset.Direction,
                Size = asset.Size
            };
            finalResult = TransferExecutionResult.PausedOrCanceled;
        }
        catch (Exception exception) when (exception is FileAlreadyExistsException)
        {
            logger.LogError(exception, "File already exists for asset {CiId} and override is not enabled.", asset.CiId);
            asset.Fail("FileAlreadyExists", exception.ToString());
            finalResult = TransferExecutionResult.Failed;
            return finalResult;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Error downloading asset {CiId}", asset.CiId);
            asset.Fail(exception.Message, exception.ToString());
            finalResult = TransferExecutionResult.Failed;
            return finalResult;
        }
        finally
        {
            download.DownloadProgress -= progressHandler;
            asset.Speed = 0;
            activeTransfer.Complete(finalResult);
        }

        // Runs only on the storage path; every other catch has already returned.
        if (transferInsufficientStorage is not null)
        {
            await mediator.Publish(transferInsufficientStorage, cancelToken);
        }

        return finalResult;
    }

    /// <summary>
    /// Precedence is caller cancel/pause first, then requeue. Otherwise watch-folder items are
    /// paused, and any other item keeps the InProgress status set earlier.
    /// </summary>
    private static TransferExecutionResult ResolveStoppedTransferResult(
        BatchItem asset,
        ActiveTransferLease activeTransfer,
        CancellationToken pauseToken,
        CancellationToken cancelToken)
    {
        if (cancelToken.IsCancellationRequested || pauseToken.IsCancellationRequested)
        {
            return MarkPausedOrCanceled(asset, pauseToken, cancelToken);
        }

        if (ShouldRequeue(activeTransfer, pauseToken, cancelToken))
        {
            return RequeueTransfer(asset);
        }

        if (asset.WatchFolderId.HasValue)
        {
            asset.Pause();
        }

        return TransferExecutionResult.PausedOrCanceled;
    }

    /// <summary>
    /// A requeue needs the lease flag set and neither caller token cancelled.
    /// </summary>
    private static bool ShouldRequeue(ActiveTransferLease activeTransfer, CancellationToken pauseToken, CancellationToken cancelToken)
    {
        return activeTransfer.IsRequeueRequested &&
               !pauseToken.IsCancellationRequested &&
               !cancelToken.IsCancellationRequested;
    }

    /// <summary>
    /// Puts the item back in the queue and clears in-flight bytes and speed. TransferredSize is
    /// left unchanged.
    /// </summary>
    private static TransferExecutionResult RequeueTransfer(BatchItem asset)
    {
        asset.TransferStatus = TransferStatus.Queued;
        asset.InFlightTransferredSize = 0;
        asset.Speed = 0;

        return TransferExecutionResult.Requeued;
    }

    /// <summary>
    /// Cancel wins when both tokens are set. The ??= keeps the first recorded cancel time.
    /// </summary>
    private static TransferExecutionResult MarkPausedOrCanceled(
        BatchItem asset,
        CancellationToken pauseToken,
        CancellationToken cancelToken)
    {
        if (cancelToken.IsCancellationRequested)
        {
            asset.TransferStatus = TransferStatus.Canceled;
            asset.CanceledOn ??= DateTime.UtcNow;
        }
        else if (pauseToken.IsCancellationRequested)
        {
            asset.Pause();
        }

        asset.InFlightTransferredSize = 0;
        asset.Speed = 0;

        return TransferExecutionResult.PausedOrCanceled;
    }

    /// <summary>
    /// DownloadedBytes goes to TransferredSize and ReceivedBytes to the in-flight count. Each
    /// reported part becomes a FilePart stamped with the batch, the item and the current user id,
    /// so a current user id must exist. The list is built eagerly, and AddCompletedParts is called
    /// even when no parts are reported.
    /// </summary>
    private void DownloadProgress(DownloadProgressEventArgs e, BatchItem asset)
    {
        asset.TransferredSize = e.DownloadedBytes;
        asset.InFlightTransferredSize = e.ReceivedBytes;
        asset.Speed = e.BytesPerSecond;

        var parts = e.DownloadedParts.Select(partDto => new FilePart
        {
            BatchId = asset.BatchId,
            BatchItemId = asset.Id,
            CreatedById = user.GetUserId()!.Value,
            PartNumber = partDto.PartNumber,
            PartSize = partDto.Size
        });

        partManager.AddCompletedParts(parts.ToList());
    }

    /// <summary>
    /// True for the downloader's storage exception or a disk-full IOException. Otherwise it
    /// searches flattened aggregate members, or walks down the InnerException chain. Example: an
    /// AggregateException wrapping an exception whose inner exception is a disk-full IOException
    /// returns true through the flatten and then the recursion.
    /// </summary>
    private static bool IsDownloadInsufficientStorageException(Exception exception)
    {
        if (exception is DownloadInsufficientStorageException)
        {
            return true;
        }

        if (exception is IOException ioException && DownloadExceptionClassifier.IsDiskFullException(ioException))
        {
            return true;
        }

        if (exception is AggregateException aggregateException)
        {
            return aggregateException.Flatten()
                .InnerExceptions
                .Any(IsDownloadInsufficientStorageException);
        }

        return exception.InnerException is not null
               && IsDownloadInsufficientStorageException(exception.InnerException);
    }
}
