/*
 * Resets the current user's failed asset transfers so that they are tried again. Each pass opens a
 * fresh DI scope and selects eligible items, then flushes buffered transfer parts when any direct
 * S3 upload is among them. It then tries to trash the remote assets of failed non-S3 uploads
 * through the CI API. Uploads whose remote copy could not be removed only have their retry count
 * raised. Every other candidate returns to pending states, its completed parts are deleted and its
 * batch is marked in progress.
 */
using System.Runtime.CompilerServices;
using Application.Common.Extensions;
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using CiApi;
using CiApi.Models;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class RetryWorker(
    IServiceScopeFactory serviceScopeFactory,
    IAppConfig appConfig,
    ILogger<RetryWorker> logger,
    ICurrentUser currentUser) : WorkerBase<RetryWorker>(currentUser, logger)
{
    /// <summary>
    /// Runs one retry pass. All database changes are set-based ExecuteUpdate/ExecuteDelete calls,
    /// so nothing goes through change tracking, and the candidate list read at the start is the
    /// only snapshot that the later steps use.
    /// </summary>
    protected override async Task ProcessJobAsync(CancellationToken cancellationToken)
    {
        // The scope is disposed asynchronously at the end of the pass, so the DbContext and the
        // API client resolved from it live only for this run.
        await using var asyncScope = serviceScopeFactory.CreateAsyncScope();
        var context = asyncScope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        // Read from the current config on every pass. Example: with MaxTransferRetries 3, an item
        // at RetryCount 2 is still picked, is raised to 3 below, and is not picked again.
        var maxRetries = appConfig.Current.MaxTransferRetries;

        // Only file items belonging to the current user count, and only in batches that are neither
        // paused nor canceled, that failed transfer or verification and are still under the retry
        // limit. A download must also be downloadable. Ordering by CreatedOn retries older items first.
        var candidateItems = await context.BatchItems
            .Where(item => item.CreatedById == currentUser.GetUserId())
            .Where(item => item.Batch!.TransferStatus != BatchTransferStatus.Paused && item.Batch.TransferStatus != BatchTransferStatus.Canceled)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.TransferStatus == TransferStatus.Failed || item.VerificationStatus == VerificationStatus.Failed)
            .Where(item => item.Direction == TransferDirection.Upload || item.IsDownloadable)
            .Where(item => item.RetryCount < maxRetries && item.CanRetry)
            .OrderBy(item => item.CreatedOn)
            .Select(item => new { ItemId = item.Id, item.BatchId, item.Direction, item.UseDirectS3Upload, item.CiId })
            .ToListAsync(cancellationToken);

        // The set gives duplicate-free ids for the Contains lookups in the later queries.
        var itemIdsToRetry = candidateItems.Select(item => item.ItemId).ToHashSet();

        if (itemIdsToRetry.Count > 0)
        {
            logger.LogInformation("🔄 Retrying {Count} failed transfers", itemIdsToRetry.Count);

            // The flush happens before the resets and before the CompletedParts deletion below,
            // and it is skipped when no candidate uses direct S3 upload.
            if (candidateItems.Any(item => item.UseDirectS3Upload))
            {
                var transferPartManager = asyncScope.ServiceProvider.GetRequiredService<ITransferPartManager>();
                await transferPartManager.FlushBufferAsync(cancellationToken);
            }

            var retryApiClient = asyncScope.ServiceProvider.GetRequiredService<ICiApiClient>();
            // Returns the ids of uploads whose CI asset is gone; a cleanup-eligible upload missing
            // from this set still has its remote asset.
            var deletedUploadItemIds = await TryDeleteFailedUploads(itemIdsToRetry, context, retryApiClient, cancellationToken);
            // Non-S3 uploads with a CI id whose trash did not succeed. Resetting them would clear
            // CiId while the remote asset still exists, so they stay failed instead.
            var cleanupFailedItemIds = candidateItems
                .Where(item => item.Direction == TransferDirection.Upload &&
                               !item.UseDirectS3Upload &&
                               !string.IsNullOrEmpty(item.CiId) &&
                               !deletedUploadItemIds.Contains(item.ItemId))
                .Select(item => item.ItemId)
                .ToHashSet();

            if (cleanupFailedItemIds.Count > 0)
            {
                // Only the retry counter moves, so repeated cleanup failures still use up
                // attempts, and the item leaves the candidate set once it reaches the limit.
                await context.BatchItems
                    .Where(item => cleanupFailedItemIds.Contains(item.Id))
                    .ExecuteUpdateAsync(calls => calls
                        .SetProperty(item => item.RetryCount, item => item.RetryCount + 1), cancellationToken);
            }

            // The complement of cleanupFailedItemIds within the candidates: downloads, direct S3
            // uploads, uploads that never got a CI id, and uploads whose asset was trashed.
            var itemIdsToUpdate = candidateItems
                .Where(item => item.Direction != TransferDirection.Upload ||
                               item.UseDirectS3Upload ||
                               string.IsNullOrEmpty(item.CiId) ||
                               deletedUploadItemIds.Contains(item.ItemId))
                .Select(item => item.ItemId)
                .ToHashSet();

            if (itemIdsToUpdate.Count > 0)
            {
                await context.BatchItems
                    .Where(item => itemIdsToUpdate.Contains(item.Id))
                    .Where(item => item.Direction != TransferDirection.Upload || !item.UseDirectS3Upload)
                    .ExecuteUpdateAsync(calls => calls
                        .SetProperty(item => item.PrepareStatus, item => item.Direction == TransferDirection.Upload ? PrepareStatus.Pending : PrepareStatus.Ready)
                        .SetProperty(item => item.TransferStatus, TransferStatus.Pending)
                        .SetProperty(item => item.VerificationStatus, VerificationStatus.Pending)
                        .SetProperty(item => item.RetryCount, item => item.RetryCount + 1)
                        .SetProperty(item => item.LocalMd5Checksum, (string?)null)
                        .SetProperty(item => item.CiMd5Checksum, item => item.Direction == TransferDirection.Upload ? null : item.CiMd5Checksum)
                        .SetProperty(item => item.DownloadUrl, (string?)null)
                        .SetProperty(item => item.PartCount, 0)
                        .SetProperty(item => item.CiId, item => item.Direction == TransferDirection.Upload ? null : item.CiId),
                    cancellationToken);

                // Always a subset of itemIdsToUpdate, because UseDirectS3Upload alone puts a
                // candidate into that set.
                var itemIdsToResetS3State = candidateItems
                    .Where(item => item.Direction == TransferDirection.Upload && item.UseDirectS3Upload)
                    .Select(item => item.ItemId)
                    .ToHashSet();

                if (itemIdsToResetS3State.Count > 0)
                {
                    // Applies the same reset as above and also drops the multipart upload id and
                    // completion flag, so no earlier multipart state carries into the next
                    // attempt.
                    await context.BatchItems
                        .Where(item => itemIdsToResetS3State.Contains(item.Id))
                        .ExecuteUpdateAsync(calls => calls
                            .SetProperty(item => item.PrepareStatus, PrepareStatus.Pending)
                            .SetProperty(item => item.TransferStatus, TransferStatus.Pending)
                            .SetProperty(item => item.VerificationStatus, VerificationStatus.Pending)
                            .SetProperty(item => item.RetryCount, item => item.RetryCount + 1)
                            .SetProperty(item => item.LocalMd5Checksum, (string?)null)
                            .SetProperty(item => item.CiMd5Checksum, (string?)null)
                            .SetProperty(item => item.DownloadUrl, (string?)null)
                            .SetProperty(item => item.PartCount, 0)
                            .SetProperty(item => item.S3UploadId, (string?)null)
                            .SetProperty(item => item.S3MultipartCompleted, false),
                        cancellationToken);
                }

                // Removes the recorded parts of every reset item, including direct S3 uploads, so
                // the next attempt starts with none from the failed one.
                await context.CompletedParts
                    .Where(part => itemIdsToUpdate.Contains(part.BatchItemId))
                    .ExecuteDeleteAsync(cancellationToken);

                // Only batches with at least one reset item are touched; a batch whose candidates
                // all failed cleanup keeps its status.
                var batchIds = candidateItems
                    .Where(item => itemIdsToUpdate.Contains(item.ItemId))
                    .Select(item => item.BatchId)
                    .ToHashSet();

                // Paused and canceled batches were already excluded by the candidate query, so
                // this update does not resume them.
                await context.BatchTransfers
                    .Where(batch => batchIds.Contains(batch.Id))
                    .ExecuteUpdateAsync(calls => calls
                        .SetProperty(batch => batch.TransferStatus, BatchTransferStatus.InProgress), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Trashes the CI assets of failed non-S3 uploads among itemIds in pages of 100 and returns the
    /// ids of items counted as deleted. Errors are logged rather than rethrown, so the caller gets
    /// whatever was collected before the failure, possibly an empty set.
    /// </summary>
    private async Task<HashSet<long>> TryDeleteFailedUploads(
        HashSet<long> itemIds,
        IApplicationDbContext context,
        ICiApiClient ciApiClient,
        CancellationToken cancellationToken)
    {
        var deletedItemIds = new HashSet<long>();

        try
        {
            var page = 1;
            // The filters recheck the caller's conditions against current rows, and nothing in the
            // loop changes those rows, so the Skip-based paging below stays aligned.
            var assetsToDelete = await context.BatchItems
                .Where(item => itemIds.Contains(item.Id))
                .Where(item => item.Direction == TransferDirection.Upload)
                .Where(item => !item.UseDirectS3Upload)
                .Where(item => item.TransferStatus == TransferStatus.Failed || item.VerificationStatus == VerificationStatus.Failed)
                .Where(item => !string.IsNullOrEmpty(item.CiId))
                .OrderBy(item => item.CreatedOn)
                .Take(100)
                .ToListAsync(cancellationToken);

            while (assetsToDelete.Count > 0)
            {
                try
                {
                    // One request per page of up to 100 CI ids; a full success marks the whole
                    // page as deleted.
                    await ciApiClient.TrashAssetsAsync(new TrashAssetsRequest
                    {
                        AssetIds = assetsToDelete.Select(i => i.CiId!).ToList()
                    }, cancellationToken);

                    deletedItemIds.UnionWith(assetsToDelete.Select(item => item.Id));
                    logger.LogInformation("Deleted {ItemCount} failed uploads from CI before retry", assetsToDelete.Count);
                }
                catch (CiApiException exception) when (exception.Code == "BulkOperationFailed")
                {
                    // After a partial bulk failure, only assets reported as terminal count as
                    // removed; the other items stay out of the returned set and are later only
                    // counted as failed cleanups.
                    var terminalAssetIds = exception.GetTerminalTrashAssetIds();
                    var deletedAssetItemIds = assetsToDelete
                        .Where(item => terminalAssetIds.Contains(item.CiId!))
                        .Select(item => item.Id)
                        .ToHashSet();

                    deletedItemIds.UnionWith(deletedAssetItemIds);
                    logger.LogWarning(exception, "Bulk trash failed before retry; treating {TerminalCount} already removed assets as cleaned and preserving {FailedCount} assets",
                        deletedAssetItemIds.Count, assetsToDelete.Count - deletedAssetItemIds.Count);
                }
                catch (Exception cleanupException)
                {
                    // Any other error leaves the whole page out of the result, and the loop goes
                    // on to the next page.
                    logger.LogWarning(cleanupException, "Failed to delete failed uploads from CI before retry");
                }

                // Example: page 2 skips the first 100 rows and takes the next 100; an empty page
                // ends the loop.
                page++;
                assetsToDelete = await context.BatchItems
                    .Where(item => itemIds.Contains(item.Id))
                    .Where(item => item.Direction == TransferDirection.Upload)
                    .Where(item => !item.UseDirectS3Upload)
                    .Where(item => item.TransferStatus == TransferStatus.Failed || item.VerificationStatus == VerificationStatus.Failed)
                    .Where(item => !string.IsNullOrEmpty(item.CiId))
                    .OrderBy(item => item.CreatedOn)
                    .Skip((page - 1) * 100)
                    .Take(100)
                    .ToListAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Reached mainly when a page query fails; pages handled before that point remain in
            // the returned set.
            logger.LogError(ex, "Error deleting failed uploads from CI");
        }

        return deletedItemIds;
    }

    /// <summary>
    /// Read on every call, so a configuration change takes effect at the next interval.
    /// </summary>
    protected override int GetIntervalDelay() => appConfig.Current.RetryWorkerIntervalMs;
}
