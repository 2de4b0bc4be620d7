/*
 * Resets a batch transfer owned by the current user so that its unverified asset items are sent
 * again. The handler first flushes the part manager's buffer. It then tries to trash unverified
 * upload assets in Ci and collects the ids of items whose assets are gone. Two bulk updates reset
 * item state: one for downloads and uploads that do not use direct S3 upload, and one for direct
 * S3 uploads. After that, the batch's completed parts are deleted and the batch's counters and
 * statuses are reset and saved.
 */
using Ardalis.GuardClauses;
using CiApi;
using CiApi.Models;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Application.Common.Extensions;
using Application.Common.Interfaces;
using Application.Users;
using Microsoft.Extensions.Logging;
using Application.Workers;

namespace Application.Batches.Commands;

public class RetryBatchCommandHandler : IRequestHandler<RetryBatchCommand>
{
    private readonly IApplicationDbContext context;
    private readonly ICurrentUser currentUser;
    private readonly ICiApiClient ciApiClient;
    private readonly ITransferPartManager partManager;
    private readonly ILogger<RetryBatchCommandHandler> logger;
    /// <summary>
    /// Maximum number of asset ids sent in one trash call; for example, 250 items are sent as
    /// chunks of 100, 100 and 50.
    /// </summary>
    private const int DeleteAssetBatchSize = 100;

    public RetryBatchCommandHandler(IApplicationDbContext context, ICurrentUser currentUser, ICiApiClient ciApiClient, ITransferPartManager partManager, ILogger<RetryBatchCommandHandler> logger)
    {
        this.context = context;
        this.currentUser = currentUser;
        this.ciApiClient = ciApiClient;
        this.partManager = partManager;
        this.logger = logger;
    }

    public async Task Handle(RetryBatchCommand request, CancellationToken cancellationToken)
    {
        var userId = currentUser.GetUserId();

        // Matching on CreatedById as well as Id means another user's batch throws the same
        // NotFoundException as a missing one.
        var batch = await context.BatchTransfers
            .FirstOrDefaultAsync(b => b.Id == request.BatchId && b.CreatedById == userId, cancellationToken);

        if (batch == null)
        {
            throw new NotFoundException(nameof(BatchTransfer), request.BatchId.ToString());
        }

        logger.LogInformation("Retrying batch {BatchId} for user {UserId}", batch.Id, userId);

        // Runs before any item or part state is cleared, so whatever the part manager still
        // buffers is handled before this batch is reset.
        await partManager.FlushBufferAsync(cancellationToken);
        // The returned ids gate the first update below. Upload items that do not use direct S3
        // upload and still have a CiId are reset only if their id is in this set. For example, an
        // item whose trash call failed keeps its CiId and statuses.
        var deletedUploadItemIds = await TryDeleteUnverifiedUploadAssetsAsync(request.BatchId, cancellationToken);

        // Reset download items and upload items that do not use direct S3 upload
        await context.BatchItems
            .Where(item => item.BatchId == request.BatchId)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.VerificationStatus != VerificationStatus.Verified)
            .Where(item =>
                item.Direction != TransferDirection.Upload ||
                !item.UseDirectS3Upload)
            // Retry upload items only when Ci has no asset for them or the asset was deleted.
            .Where(item =>
                item.Direction != TransferDirection.Upload ||
                string.IsNullOrEmpty(item.CiId) ||
                deletedUploadItemIds.Contains(item.Id))
            .ExecuteUpdateAsync(item => item
                .SetProperty(bi => bi.TransferStatus, TransferStatus.Pending)
                .SetProperty(bi => bi.PrepareStatus, PrepareStatus.Pending)
                .SetProperty(bi => bi.VerificationStatus, VerificationStatus.Pending)
                .SetProperty(bi => bi.RetryCount, 0)
                .SetProperty(bi => bi.LocalMd5Checksum, (string?)null)
                .SetProperty(bi => bi.DownloadUrl, (string?)null)
                .SetProperty(bi => bi.PartCount, 0)
                .SetProperty(bi => bi.CiId, bi => bi.Direction == TransferDirection.Upload ? null : bi.CiId),
                cancellationToken);

        // Direct S3 upload items are reset without checking CiId and go to PrepareStatus.Ready
        // rather than Pending. Their S3UploadId, multipart flag and CiMd5Checksum are cleared.
        await context.BatchItems
            .Where(item => item.BatchId == request.BatchId)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.VerificationStatus != VerificationStatus.Verified)
            .Where(item => item.Direction == TransferDirection.Upload)
            .Where(item => item.UseDirectS3Upload)
            .ExecuteUpdateAsync(item => item
                .SetProperty(bi => bi.TransferStatus, TransferStatus.Pending)
                .SetProperty(bi => bi.PrepareStatus, PrepareStatus.Ready)
                .SetProperty(bi => bi.VerificationStatus, VerificationStatus.Pending)
                .SetProperty(bi => bi.RetryCount, 0)
                .SetProperty(bi => bi.LocalMd5Checksum, (string?)null)
                .SetProperty(bi => bi.CiMd5Checksum, (string?)null)
                .SetProperty(bi => bi.DownloadUrl, (string?)null)
                .SetProperty(bi => bi.PartCount, 0)
                .SetProperty(bi => bi.S3UploadId, (string?)null)
                .SetProperty(bi => bi.S3MultipartCompleted, false),
                cancellationToken);

        // Remove file parts for all items in this batch
        await context.CompletedParts
            .Where(part => part.BatchItem.BatchId == request.BatchId)
            .ExecuteDeleteAsync(cancellationToken);

        // Reset batch
        batch.TransferredSize = 0;
        // These counters and statuses belong to the tracked batch entity and are written only by
        // SaveChangesAsync. The ExecuteUpdate and ExecuteDelete calls above have already run
        // against the database directly.
        batch.VerifiedCount = 0;
        batch.FailedCount = 0;
        batch.TransferStatus = BatchTransferStatus.InProgress;
        batch.VerificationStatus = VerificationStatus.Pending;

        await context.SaveChangesAsync(cancellationToken);
    }

    private async Task<HashSet<long>> TryDeleteUnverifiedUploadAssetsAsync(long batchId, CancellationToken cancellationToken)
    {
        // Selects the same upload set the first update treats as non-direct uploads, limited to
        // those that have a Ci asset. Ordering by CreatedOn keeps the chunk contents stable
        // between runs.
        var uploadItems = await context.BatchItems
            .AsNoTracking()
            .Where(item => item.BatchId == batchId)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.Direction == TransferDirection.Upload)
            .Where(item => !item.UseDirectS3Upload)
            .Where(item => item.VerificationStatus != VerificationStatus.Verified)
            .Where(item => !string.IsNullOrEmpty(item.CiId))
            .OrderBy(item => item.CreatedOn)
            .Select(item => new { item.Id, item.CiId })
            .ToListAsync(cancellationToken);

        // Holds only ids whose assets were trashed or reported as terminal; failed items are left
        // out so their state is preserved.
        var deletedItemIds = new HashSet<long>();

        foreach (var itemBatch in uploadItems.Chunk(DeleteAssetBatchSize))
        {
            try
            {
                await ciApiClient.TrashAssetsAsync(new TrashAssetsRequest
                {
                    AssetIds = itemBatch.Select(item => item.CiId!).ToList()
                }, cancellationToken);

                // Ids are added only after TrashAssetsAsync returns without throwing, so a chunk
                // counts as deleted as a whole.
                deletedItemIds.UnionWith(itemBatch.Select(item => item.Id));
                logger.LogInformation(
                    "Deleted {ItemCount} upload assets from Ci before retrying batch {BatchId}",
                    itemBatch.Length,
                    batchId);
            }
            catch (CiApiException ex) when (ex.Code == "BulkOperationFailed")
            {
                // On a bulk failure, only the assets the exception reports as terminal count as
                // cleaned. For example, a chunk of 100 with 3 terminal ids adds 3 items and logs
                // 97 as preserved.
                var terminalAssetIds = ex.GetTerminalTrashAssetIds();
                var terminalItemIds = itemBatch
                    .Where(item => terminalAssetIds.Contains(item.CiId!))
                    .Select(item => item.Id)
                    .ToHashSet();

                deletedItemIds.UnionWith(terminalItemIds);

                logger.LogWarning(
                    ex,
                    "Bulk trash failed before retrying batch {BatchId}; treating {TerminalCount} already removed assets as cleaned and preserving {FailedCount} assets",
                    batchId,
                    terminalItemIds.Count,
                    itemBatch.Length - terminalItemIds.Count);
            }
            catch (Exception ex)
            {
                // Any other failure adds nothing for this chunk, and the loop moves on to the next
                // chunk instead of aborting the retry.
                logger.LogWarning(
                    ex,
                    "Failed to delete upload assets from Ci before retrying batch {BatchId}",
                    batchId);
            }
        }

        // An empty set, from no matching items or all chunks failing, means the first update
        // resets no upload that has a CiId.
        return deletedItemIds;
    }
}
