/*
 * Runs one asset upload from start to finish, and separately polls the remote service for
 * checksums of finished uploads. UploadAssetAsync keeps the asset in the save buffer while the
 * internal method runs. The internal method takes an active-transfer lease, links the pause,
 * cancel and requeue tokens, and then takes one of two paths: a direct S3 multipart path that
 * needs stored S3 metadata and refreshable AWS credentials, or the standard uploader path. Either
 * path resumes when completed parts or a part count already exist. Progress events update the
 * asset and pass completed parts to the part manager. The remote asset id and part count are
 * written straight to the database so a later attempt can resume. Exceptions become asset state
 * plus a TransferExecutionResult, and the finally block detaches handlers, completes the lease and
 * publishes any insufficient-storage notice.
 */
using Application.Common.Interfaces;
using Application.Events.Transfers;
using Application.Services;
using Application.Users;
using Application.Workers;
using AutoMapper;
using CiApi;
using CiApi.Models;
using CiApi.Models.Entities;
using CiApi.Models.UploadSessions;
using Domain.Entities;
using Domain.Enums;
using EFCore.BulkExtensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Uploader;
using Uploader.Exceptions;
using Uploader.Helpers;
using Uploader.Models;
using CiApiException = Uploader.Exceptions.CiApiException;
using FilePart = Domain.Entities.FilePart;

namespace Application.Uploads;

/// <summary>
/// Keeps no per-transfer fields of its own. Per-upload state lives on the BatchItem passed in, on
/// the tracker lease and in the injected buffer and part manager.
/// </summary>
public class UploadManager(
    ICiUploader uploader,
    ICiApiClient ciApi,
    IAwsCredentialCache awsCredentialCache,
    ITransferPartManager partManager,
    ISaveTransferStateBuffer saveTransferBuffer,
    ITransferTracker transferTracker,
    IApplicationDbContext context,
    IMediator mediator,
    ICurrentUser user,
    ILogger<UploadManager> logger
) : IUploadManager
{
    // AWS S3 multipart upload requires every part except the last one to be at
    // least 5 MiB.
    private const long MinimumS3PartSize = 5 * 1024 * 1024;

    /// <summary>
    /// Error code written to the asset when TryValidateDirectS3UploadMetadata finds blank fields.
    /// </summary>
    private const string MissingS3UploadMetadataCode = "MissingS3UploadMetadata";
    /// <summary>
    /// Fallback error code for AWS credential refresh failures, used when the wrapped
    /// CiApiException carries no code of its own.
    /// </summary>
    private const string AwsCredentialRefreshFailedCode = "AwsCredentialRefreshFailed";

    /// <summary>
    /// Public entry for one upload attempt. The asset stays registered with the save buffer only
    /// while the upload runs, and the finally removes it whether the internal method returns or
    /// throws.
    /// </summary>
    public async Task<TransferExecutionResult> UploadAssetAsync(
        BatchItem asset,
        List<CompletedUploadPart> completedParts,
        CancellationToken pauseToken,
        CancellationToken cancelToken)
    {
        try
        {
            // Registration comes before the upload starts, so every state change made during the
            // upload happens while the asset is in the buffer.
            saveTransferBuffer.AddTransfer(asset);
            return await UploadAssetInternalAsync(asset, completedParts, pauseToken, cancelToken);
        }
        finally
        {
            saveTransferBuffer.RemoveTransfer(asset);
        }
    }

    /// <summary>
    /// Returns Completed, Failed, PausedOrCanceled or Requeued. Expected failures never propagate:
    /// each catch turns an exception into asset state and a result value.
    /// </summary>
    private async Task<TransferExecutionResult> UploadAssetInternalAsync(
        BatchItem asset,
        List<CompletedUploadPart> completedParts,
        CancellationToken pauseToken,
        CancellationToken cancelToken)
    {
        // The lease is disposed when the method ends. Its RequeueToken lets the tracker stop this
        // upload, and Complete(result) in the finally reports the outcome back to it.
        using var activeTransfer = transferTracker.RegisterActiveTransfer(asset.Id, asset.BatchId, asset.Direction);
        // The linked token fires when pause, cancel or requeue fires. The catch filters below
        // check the original tokens to work out which one it was.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(pauseToken, cancelToken, activeTransfer.RequeueToken);
        var cancellationToken = cts.Token;
        // Paths that return Failed never assign this, so the lease is completed with Failed unless
        // a success, pause, cancel or requeue path sets it.
        var result = TransferExecutionResult.Failed;
        // Set only by the insufficient-storage catches. It is published in the finally, after the
        // lease has been completed.
        TransferInsufficientStorage? insufficientStorageNotification = null;

        asset.TransferStatus = TransferStatus.InProgress;

        // Both handlers are kept in locals so the same delegate instances can be unsubscribed in
        // the finally.
        EventHandler<UploadProgressEventArgs> progressHandler = (sender, e) => UploadProgress(e, asset);
        EventHandler<UploadAssetCreatedEventArgs> uploadAssetCreatedHandler = (sender, e) =>
        {
            // The uploader reports the remote asset id and part count once the remote asset
            // exists. Both go onto the asset before they are persisted.
            asset.CiId = e.AssetId;
            asset.PartCount = e.PartCount;

            // Persist immediately so resume works, since the part count
            // can't be calculated without knowing the file size.
            PersistUploadAssetCreatedAsync(asset, CancellationToken.None).GetAwaiter().GetResult();
        };

        // Stays null when metadata validation fails, because that path returns before any upload
        // object exists; the finally then skips unsubscribing.
        IUpload? upload = null;
        // Overwritten on every attempt, including resumed ones.
        asset.StartedOn = DateTime.UtcNow;
        try
        {
            // Published with the linked token, so a pause, cancel or requeue during publishing
            // ends up in the cancellation catches.
            await mediator.Publish(new TransferStarted
            {
                BatchId = asset.BatchId,
                BatchItemId = asset.Id,
                Name = asset.Name,
                Size = asset.Size,
                Direction = asset.Direction
            }, cancellationToken);

            // Example: a fresh asset with no parts and PartCount 0 starts a new upload. An asset
            // whose PartCount of 4 was persisted earlier but with zero completed parts still takes
            // the resume branch.
            var shouldResume = completedParts.Any() || asset.PartCount > 0;

            if (asset.UseDirectS3Upload)
            {
                // Validate that the asset has all the required metadata for direct S3 upload
                if (!TryValidateDirectS3UploadMetadata(asset, out var missingMetadataMessage))
                {
                    // Returns before any upload object is created or any credentials are fetched.
                    asset.Fail(MissingS3UploadMetadataCode, missingMetadataMessage);
                    return TransferExecutionResult.Failed;
                }

                // Create the S3 upload context with credentials and part information
                var directS3Context = await CreateDirectS3UploadAsync(asset, cancellationToken);
                // The credentials carry the computed PartSize and PartCount, and the resume
                // request reuses both.
                var (directUpload, s3Credentials) = directS3Context;
                upload = directUpload;
                // Only progress is subscribed here. The asset-created handler is attached only on
                // the standard path, where CiId and PartCount come from that event.
                upload.UploadProgress += progressHandler;

                // Either resume an existing S3 multipart upload or start a new direct upload
                if (shouldResume)
                {
                    // Direct S3 resumes are keyed by S3Key instead of CiId. Completed parts are
                    // passed both as part numbers and as full records, including the ETags stored
                    // from progress events.
                    await upload.ResumeUploadAsync(new ResumeUploadRequest
                    {
                        AssetId = asset.S3Key,
                        FilePath = asset.Path,
                        PartCount = s3Credentials.PartCount,
                        PartSize = s3Credentials.PartSize,
                        UploadedPartNumbers = completedParts.Select(part => part.PartNumber).ToList(),
                        UploadedParts = completedParts.ToList()
                    }, cancellationToken);
                }
                else
                {
                    // A fresh direct upload needs only the credentials object, which already holds
                    // the key, multipart upload id and part layout.
                    await upload.UploadDirectAsync(s3Credentials, cancellationToken);
                }
            }
            else
            {
                // Standard upload flow
                upload = uploader.CreateAssetUpload(new CreateUploadRequest { FilePath = asset.Path, UploadId = asset.Id.ToString() });
                // Subscribed before any upload call, so progress from the first part is captured.
                upload.UploadProgress += progressHandler;
                // Resumed and fresh standard uploads both subscribe, so a new CiId or PartCount
                // reported during either one is persisted.
                upload.UploadAssetCreated += uploadAssetCreatedHandler;

                // The standard resume is keyed by the remote asset id and the stored part count.
                // Both come from an earlier asset-created event or from existing item data.
                if (shouldResume)
                {
                    // Resume interrupted upload using completed parts and remaining part count
                    await upload.ResumeUploadAsync(new ResumeUploadRequest
                    {
                        AssetId = asset.CiId,
                        FilePath = asset.Path,
                        PartCount = asset.PartCount,
                        UploadedPartNumbers = completedParts.Select(part => part.PartNumber).ToList(),
                        UploadedParts = completedParts.ToList()
                    }, cancellationToken);
                }
                else
                {
                    // The folder is the parent item's remote id when a parent with one is loaded,
                    // otherwise the stored ParentCiFolderId.
                    await upload.UploadAssetAsync(new UploadAssetRequest
                    {
                        AssetId = asset.CiId,
                        PartCount = asset.PartCount,
                        FilePath = asset.Path,
                        SpaceId = asset.CiSpaceId,
                        IsCatalog = asset.IsFromCatalog,
                        FolderId = asset.Parent?.CiId ?? asset.ParentCiFolderId
                    }, cancellationToken);
                }
            }

            // Reached only when the upload call returns normally. TransferredSize is set to the
            // full Size whatever the last progress event reported.
            asset.TransferredSize = asset.Size;
            asset.TransferredOn = DateTime.UtcNow;
            // CompletedOn reuses the same timestamp, so both fields are equal.
            asset.CompletedOn = asset.TransferredOn;
            asset.TransferStatus = TransferStatus.Completed;
            if (asset.UseDirectS3Upload)
            {
                // PollUploadedAssetStatusAsync only selects direct S3 items once this flag is set.
                asset.S3MultipartCompleted = true;
            }

            // Published without a cancellation token, so a late pause or cancel cannot stop the
            // notice once the asset is marked Completed.
            await mediator.Publish(new FileTransferred()
            {
                BatchId = asset.BatchId,
                BatchItemId = asset.Id,
                Name = asset.Name,
                Size = asset.Size,
                Direction = asset.Direction
            });

            result = TransferExecutionResult.Completed;
            return result;
        }
        catch (DirectS3UploadValidationException ex)
        {
            // Invalid direct S3 upload request (e.g. empty file), mark as failed and return
            asset.Fail(ex.Code, ex.Message);
            // Fails before any network transfer, for example when the file is empty, with the code
            // carried by the exception.
            return TransferExecutionResult.Failed;
        }
        catch (UploadPausedException)
        {
            // User paused the upload, preserve parts for resume later
            result = ResolveStoppedTransferResult(asset, activeTransfer, pauseToken, cancelToken);
            return result;
        }
        catch (OperationCanceledException) when (ShouldRequeue(activeTransfer, pauseToken, cancelToken))
        {
            // Worker shutdown requeued the transfer, don't change its permanent state
            result = RequeueTransfer(asset);
            return result;
        }
        catch (OperationCanceledException) when (pauseToken.IsCancellationRequested || cancelToken.IsCancellationRequested)
        {
            // User canceled or paused the transfer, preserve remote upload state
            result = MarkPausedOrCanceled(asset, pauseToken, cancelToken);
            return result;
        }
        catch (DataTransferLimitExceededException ex)
        {
            // Fails with a fixed reason code instead of the exception details.
            logger.LogError(ex, "Data transfer limit exceeded for asset {CiId}", asset.CiId);
            asset.Fail(TransferReasonCode.DataTransferLimitExceed);
            return TransferExecutionResult.Failed;
        }
        catch (InsufficientSpaceAvailableException ex)
        {
            // Insufficient storage pauses the asset rather than failing it. The notification is
            // kept and published in the finally.
            insufficientStorageNotification = PauseInsufficientStorageTransfer(asset, ex);
            result = TransferExecutionResult.PausedOrCanceled;
            return result;
        }
        catch (CiApiException ex) when (ex.ErrorBody?.Code == "InsufficientSpaceAvailable")
        {
            // Some CI API errors arrive as generic CiApiException with a known error code
            insufficientStorageNotification = PauseInsufficientStorageTransfer(asset, ex);
            result = TransferExecutionResult.PausedOrCanceled;
            return result;
        }
        catch (InvalidFileTypeException ex)
        {
            // Fails the asset with the ExecutableFile reason code.
            logger.LogError(ex, "Invalid file type for asset {CiId}", asset.CiId);
            asset.Fail(TransferReasonCode.ExecutableFile);
            return TransferExecutionResult.Failed;
        }
        catch (AwsCredentialRefreshException ex) when (asset.UseDirectS3Upload && ex.IsTerminal)
        {
            logger.LogError(ex, "Terminal AWS credential refresh failure while uploading direct S3 asset {CiId}", asset.CiId);
            asset.Fail(
                ex.CiApiException.Code ?? AwsCredentialRefreshFailedCode,
                ex.CiApiException.Message);
            return TransferExecutionResult.Failed;
        }
        catch (AwsCredentialRefreshException ex) when (asset.UseDirectS3Upload)
        {
            logger.LogError(ex, "AWS credential refresh failure while uploading direct S3 asset {CiId}", asset.CiId);
            asset.Fail(AwsCredentialRefreshFailedCode, ex.Message);
            return TransferExecutionResult.Failed;
        }
        catch (Exception ex)
        {
            // Any other exception fails the asset with the exception itself and returns Failed.
            logger.LogError(ex, "Error uploading asset {CiId}", asset.CiId);
            asset.Fail(ex);
            return TransferExecutionResult.Failed;
        }
        finally
        {
            // Unsubscribing from the upload object is needed only if one was created.
            if (upload is not null)
            {
                upload.UploadProgress -= progressHandler;
                upload.UploadAssetCreated -= uploadAssetCreatedHandler;
            }

            // Speed is reset on every exit path, including success.
            asset.Speed = 0;
            // Signals anything waiting on this asset that processing has ended, whatever the
            // outcome.
            asset.ProcessedCompletionSource.TrySetResult();
            // Passes the outcome assigned above to the lease, or Failed if nothing was assigned.
            activeTransfer.Complete(result);

            if (insufficientStorageNotification is not null)
            {
                // Published with the user cancel token, after the lease has been completed and the
                // asset paused.
                await mediator.Publish(insufficientStorageNotification, cancelToken);
            }
        }
    }

    /// <summary>
    /// Maps an UploadPausedException to a result. User tokens are checked first, then a requeue.
    /// Otherwise only watch-folder assets are paused, and other assets are left as they are, still
    /// returning PausedOrCanceled.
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
    /// Example: the lease requests a requeue and neither token has fired, so it returns true. If
    /// the user paused at the same moment, it returns false and the pause handling applies instead.
    /// </summary>
    private static bool ShouldRequeue(
        ActiveTransferLease activeTransfer,
        CancellationToken pauseToken,
        CancellationToken cancelToken) => activeTransfer.IsRequeueRequested
        && !pauseToken.IsCancellationRequested
        && !cancelToken.IsCancellationRequested;

    /// <summary>
    /// Puts the asset back to Queued and clears in-flight bytes and speed. TransferredSize and
    /// PartCount are left untouched.
    /// </summary>
    private static TransferExecutionResult RequeueTransfer(BatchItem asset)
    {
        asset.TransferStatus = TransferStatus.Queued;
        asset.InFlightTransferredSize = 0;
        asset.Speed = 0;
        return TransferExecutionResult.Requeued;
    }

    /// <summary>
    /// Cancel is checked before pause, so when both have fired the asset ends up Canceled.
    /// </summary>
    private static TransferExecutionResult MarkPausedOrCanceled(
        BatchItem asset,
        CancellationToken pauseToken,
        CancellationToken cancelToken)
    {
        if (cancelToken.IsCancellationRequested)
        {
            asset.TransferStatus = TransferStatus.Canceled;
            // ??= keeps the time of the first cancel if the asset was already canceled earlier.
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
    /// Pauses the asset, records the storage error on it, and returns the notification for the
    /// caller to publish later.
    /// </summary>
    private TransferInsufficientStorage PauseInsufficientStorageTransfer(
        BatchItem asset,
        Exception exception)
    {
        logger.LogError(exception, "Insufficient storage available for asset {CiId}", asset.CiId);
        asset.Pause();
        asset.ErrorCode = "InsufficientSpaceAvailable";
        // For API errors, the message from the response body is preferred, falling back to the
        // exception message when the body or its message is null.
        asset.ErrorMessage = exception is CiApiException ciApiException
            ? ciApiException.ErrorBody?.Message ?? exception.Message
            : exception.Message;
        asset.FailureReasonCode = TransferReasonCode.InsufficientStorageAvailable;

        return new TransferInsufficientStorage
        {
            BatchId = asset.BatchId,
            BatchItemId = asset.Id,
            Name = asset.Name,
            Direction = asset.Direction,
            Size = asset.Size
        };
    }

    /// <summary>
    /// Persists CiId and PartCount via ExecuteUpdate so they survive
    /// independently of the main SaveChanges buffer and are available even if the upload is canceled.
    /// </summary>
    private async Task PersistUploadAssetCreatedAsync(
        BatchItem asset,
        CancellationToken cancellationToken)
    {
        // Using ExecuteUpdateAsync to avoid setting optimistic concurrency tokens
        await context.BatchItems
            .Where(item => item.Id == asset.Id)
            .ExecuteUpdateAsync(calls => calls
                .SetProperty(item => item.CiId, asset.CiId)
                .SetProperty(item => item.PartCount, asset.PartCount),
                cancellationToken);
    }

    /// <summary>
    /// Validates the file size, calculates part size and part count,
    /// persists part count, and creates the direct upload strategy.
    /// </summary>
    private async Task<DirectS3UploadContext> CreateDirectS3UploadAsync(
        BatchItem asset,
        CancellationToken cancellationToken)
    {
        // The size is read from disk on every attempt, so part size and count follow the file as
        // it is now.
        var fileInfo = new FileInfo(asset.Path);
        var fileSize = fileInfo.Length;

        // A zero-length file is rejected before any credentials are requested. The catch in the
        // upload method then fails the asset with MissingOrInvalidFileSize.
        if (fileSize <= 0)
        {
            throw new DirectS3UploadValidationException(
                "MissingOrInvalidFileSize",
                "Cannot upload an empty file using direct S3 upload.");
        }

        var partSize = FilePartHelper.GetPartSize(fileSize, MinimumS3PartSize);
        // Example: a 12 MiB file with a 5 MiB part size gives 12/5 = 2.4, rounded up to 3 parts,
        // the last one 2 MiB.
        var partCount = (int)Math.Ceiling(fileSize / (double)partSize);
        // Copied into locals so the credentials provider below builds every refresh from these
        // values.
        var uploadPackageId = asset.UploadPackageId;
        var s3Key = asset.S3Key;
        var s3UploadId = asset.S3UploadId;
        // Credentials are looked up by upload package id, through the cache, before the upload
        // object is created.
        var credentials = await awsCredentialCache.GetOrRefreshAsync(uploadPackageId, cancellationToken);

        var s3Credentials = MapS3UploadCredentials(
            credentials,
            s3Key,
            s3UploadId,
            partSize,
            partCount);

        // Persist the calculated part count so it survives even if the upload is canceled later.
        asset.PartCount = partCount;
        // Written before the upload starts, so a later attempt sees PartCount > 0 and takes the
        // resume branch even if no part completed.
        await PersistDirectS3UploadPartCountAsync(asset, cancellationToken);

        // The provider lets the uploader get credentials again later. Each call goes through the
        // cache and rebuilds the object with the same key, multipart upload id and part layout, so
        // all parts belong to the same multipart upload.
        var upload = uploader.CreateS3Upload(new CreateS3UploadRequest
        {
            FilePath = asset.Path,
            UploadId = asset.Id.ToString(),
            Credentials = s3Credentials,
            CredentialsProvider = async providerCancellationToken =>
            {
                var refreshedCredentials = await awsCredentialCache.GetOrRefreshAsync(
                    uploadPackageId,
                    providerCancellationToken);

                return MapS3UploadCredentials(
                    refreshedCredentials,
                    s3Key,
                    s3UploadId,
                    partSize,
                    partCount);
            }
        }, cancellationToken);

        // Returns the upload object together with the first credentials, whose part layout the
        // caller uses for a resume.
        return new DirectS3UploadContext(upload, s3Credentials);
    }

    /// <summary>
    /// Persists PartCount via ExecuteUpdate so it survives
    /// independently of the main SaveChanges buffer and is available even if the upload is canceled.
    /// </summary>
    private async Task PersistDirectS3UploadPartCountAsync(
        BatchItem asset,
        CancellationToken cancellationToken)
    {
        // Using ExecuteUpdateAsync to avoid setting optimistic concurrency tokens
        await context.BatchItems
            .Where(item => item.Id == asset.Id)
            .ExecuteUpdateAsync(calls => calls
                .SetProperty(item => item.PartCount, asset.PartCount),
                cancellationToken);
    }

    /// <summary>
    /// Combines the session credentials (keys, token, region, bucket) with the per-asset object
    /// key, multipart upload id and part layout.
    /// </summary>
    private static S3UploadCredentials MapS3UploadCredentials(
        UploadSessionCredentials credentials,
        string s3Key,
        string s3UploadId,
        long partSize,
        int partCount)
    {
        return new S3UploadCredentials
        {
            AccessKeyId = credentials.AccessKeyId,
            SecretAccessKey = credentials.SecretAccessKey,
            SessionToken = credentials.SessionToken,
            Region = credentials.Region,
            Bucket = credentials.Bucket,
            Key = s3Key,
            S3UploadId = s3UploadId,
            PartSize = partSize,
            PartCount = partCount
        };
    }

    /// <summary>
    /// Validates that all required metadata fields are present for a direct S3 upload.
    /// These fields are needed to resume multipart uploads, generate presigned URLs,
    /// and renew AWS credentials during long-running transfers.
    /// </summary>
    private static bool TryValidateDirectS3UploadMetadata(
        BatchItem asset,
        out string message)
    {
        // Collects every blank field instead of stopping at the first one, so the message lists
        // them all.
        var missingFields = new List<string>();

        if (string.IsNullOrWhiteSpace(asset.CiId))
        {
            missingFields.Add(nameof(BatchItem.CiId));
        }

        if (string.IsNullOrWhiteSpace(asset.UploadPackageId))
        {
            missingFields.Add(nameof(BatchItem.UploadPackageId));
        }

        if (string.IsNullOrWhiteSpace(asset.S3Key))
        {
            missingFields.Add(nameof(BatchItem.S3Key));
        }

        if (string.IsNullOrWhiteSpace(asset.S3UploadId))
        {
            missingFields.Add(nameof(BatchItem.S3UploadId));
        }

        if (missingFields.Count == 0)
        {
            // The message is empty only when validation passes.
            message = string.Empty;
            return true;
        }

        // Example: when CiId and S3Key are blank, the message ends with "missing: CiId, S3Key.".
        message = "Cannot upload direct S3 asset because required metadata is missing: "
            + string.Join(", ", missingFields)
            + ".";

        return false;
    }

    /// <summary>
    /// Polls remote asset status for uploaded assets that don't have a recorded MD5 checksum.
    /// Batch-fetches up to 50 assets, updates checksums, and fails assets that are missing
    /// remotely or whose remote status is Failed.
    /// </summary>
    public async Task PollUploadedAssetStatusAsync(CancellationToken cancellationToken)
    {
        // Untracked query for the current user's completed upload assets that have no checksum
        // yet, in batches whose verification is pending or verifying and that are not canceled. It
        // takes the oldest 50, so repeated calls work through a backlog.
        var assets = await context.BatchItems
            .AsNoTracking()
            .Where(item => item.CreatedById == user.GetUserId()!.Value)
            .Where(item => item.Batch.TransferStatus != BatchTransferStatus.Canceled)
            .Where(item => item.Batch.VerificationStatus == VerificationStatus.Pending
                || item.Batch.VerificationStatus == VerificationStatus.Verifying)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.Direction == TransferDirection.Upload)
            .Where(item => item.TransferStatus == TransferStatus.Completed)
            .Where(item => !item.UseDirectS3Upload || item.S3MultipartCompleted)
            .Where(item => string.IsNullOrEmpty(item.CiMd5Checksum))
            .OrderBy(item => item.CreatedOn)
            .Take(50)
            .ToListAsync(cancellationToken);

        // With nothing eligible, no remote call is made.
        if (!assets.Any())
        {
            return;
        }

        logger.LogInformation("Polling uploaded asset status for {Count} assets", assets.Count);

        // Keyed by remote asset id, which is also how remote results are matched back to local
        // items.
        var dictionary = assets.ToDictionary(item => item.CiId, item => item);

        // Only the id, checksum and status fields are requested for the whole batch in one call.
        var remoteAssets = await ciApi.GetBulkAssetDetails(new BulkAssetDetailsRequest
        {
            AssetIds = [.. dictionary.Keys],
            Fields = ["Id", "Md5Checksum", "Status"]
        }, cancellationToken);

        var remoteAssetsDictionary = remoteAssets.Items
            .ToDictionary(item => item.Id, item => item);

        foreach (var item in dictionary.Values)
        {
            // An asset that the remote service no longer returns is failed as NotFound.
            if (!remoteAssetsDictionary.TryGetValue(item.CiId, out var remote))
            {
                logger.LogWarning("Remote asset not found for local asset {CiId}", item.CiId);
                item.Fail(TransferReasonCode.NotFound);
                continue;
            }

            // Only the exact status string "Failed" counts as a remote failure.
            if (remote.Status == "Failed")
            {
                logger.LogWarning("Remote asset status is Failed for local asset {CiId}", item.CiId);
                item.Fail(TransferReasonCode.UnexpectedError);
                continue;
            }

            // If the remote checksum is still empty, the item stays eligible and is polled again
            // on a later call.
            item.CiMd5Checksum = remote.Md5Checksum;
        }

        // The items are untracked, so changes are written with a bulk update limited to the
        // checksum and the status and failure columns.
        await context.BulkUpdateEntitiesAsync(
            assets,
            new BulkConfig
            {
                PropertiesToInclude =
                [
                    nameof(BatchItem.CiMd5Checksum),
                    nameof(BatchItem.TransferStatus),
                    nameof(BatchItem.VerificationStatus),
                    nameof(BatchItem.TransferredSize),
                    nameof(BatchItem.FailedOn),
                    nameof(BatchItem.ErrorCode),
                    nameof(BatchItem.ErrorMessage),
                    nameof(BatchItem.FailureReasonCode),
                    nameof(BatchItem.CanRetry)
                ]
            },
            cancellationToken: cancellationToken
        );
    }

    /// <summary>
    /// Pairs the direct upload strategy with the S3 credentials it was created with.
    /// </summary>
    private sealed record DirectS3UploadContext(IUpload Upload, S3UploadCredentials Credentials);

    /// <summary>
    /// Indicates the direct S3 upload request is not valid before any network call is made.
    /// This is a domain validation failure, not an AWS/S3 failure.
    /// </summary>
    private sealed class DirectS3UploadValidationException(string code, string message)
        : Exception(message)
    {
        /// <summary>
        /// Passed to asset.Fail together with the message by the catch in the upload method.
        /// </summary>
        public string Code { get; } = code;
    }

    /// <summary>
    /// Updates transfer progress on the asset and records newly uploaded parts.
    /// </summary>
    private void UploadProgress(UploadProgressEventArgs e, BatchItem asset)
    {
        // Confirmed bytes, bytes sent including the part in flight, and the current rate are
        // copied from the event.
        asset.TransferredSize = e.UploadedBytes;
        asset.InFlightTransferredSize = e.SentBytes;
        asset.Speed = e.BytesPerSecond;

        // Each newly reported part becomes a FilePart tied to the batch, the item and the current
        // user, along with its size and number.
        var parts = e.UploadedParts
            .Select(partDto =>
            {
                var part = new FilePart
                {
                    BatchId = asset.BatchId,
                    BatchItemId = asset.Id,
                    CreatedById = user.GetUserId()!.Value,
                    PartSize = partDto.PartSize,
                    PartNumber = partDto.PartNumber
                };

                // The ETag is kept on each part so it can be passed back in UploadedParts when
                // resuming.
                part.ETag = partDto.ETag;

                return part;
            });

        // The query is materialized once before it is handed over, so the part manager receives a
        // fixed list.
        partManager.AddCompletedParts(parts.ToList());
    }
}
