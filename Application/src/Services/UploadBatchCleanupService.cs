/*
 * Removes from the CI service the assets and folders that an upload batch created, once that batch
 * has been canceled. The public entry point loads the batch by ID and throws if it is missing, is
 * not an upload or is not canceled. It then trashes assets before folders. Each step reads
 * matching batch items from the database in ID-ordered pages of 100 and sends each page's CI IDs
 * in one trash request. A failed request is logged, and the next page is still tried.
 */
using Application.Common.Interfaces;
using CiApi;
using CiApi.Models;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public class UploadBatchCleanupService : IUploadBatchCleanupService
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ICiApiClient _ciApi;
    private readonly ILogger<UploadBatchCleanupService> _logger;

    public UploadBatchCleanupService(
        IApplicationDbContext dbContext,
        ICiApiClient ciApi,
        ILogger<UploadBatchCleanupService> logger)
    {
        _dbContext = dbContext;
        _ciApi = ciApi;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task DeleteUploadedFilesAsync(
        long batchId,
        CancellationToken cancellationToken)
    {
        // FindAsync takes the key values as an array and returns null for a missing row, which is
        // turned into an exception here.
        var batch = await _dbContext.BatchTransfers.FindAsync([batchId], cancellationToken)
            ?? throw new InvalidOperationException("Batch not found.");

        // Validation runs before anything is logged or sent to the CI service, so a rejected batch
        // causes no remote calls.
        AssertCanDeleteBatch(batch);

        _logger.LogInformation("Starting cleanup of uploaded files for batch {Batch}", batch);

        // Assets are trashed before folders, and a failed asset trash request is caught inside the
        // asset step, so it does not stop the folder step.
        await TryDeleteUploadedAssetsAsync(batch, cancellationToken);
        await TryDeleteUploadedFoldersAsync(batch, cancellationToken);
    }

    // Delete by ID
    private async System.Threading.Tasks.Task TryDeleteUploadedAssetsAsync(
        BatchTransfer batch,
        CancellationToken cancellationToken)
    {
        var page = 1;
        // Only uploaded assets that received a CI ID and have no parent item are selected.
        // Ordering by Id keeps page boundaries consistent across the repeated queries.
        var assetsToDelete = await _dbContext.BatchItems
            .Where(bi => bi.BatchId == batch.Id)
            .Where(bi => bi.Direction == TransferDirection.Upload)
            .Where(bi => bi.Type == BatchItemType.Asset)
            .Where(bi => bi.CiId != null)
            .Where(bi => bi.ParentId == null)
            .OrderBy(bi => bi.Id)
            .Take(100)
            .ToListAsync();

        _logger.LogInformation(
             "Found {ItemCount} uploaded items to delete for batch {Batch}",
             assetsToDelete.Count,
             batch);

        // The loop stops on the first empty page. For 250 matching items it sends pages of 100,
        // 100 and 50, then page 4 skips 300 rows and finds none.
        while (assetsToDelete.Count > 0)
        {
            try
            {
                await _ciApi.TrashAssetsAsync(new TrashAssetsRequest
                {
                    AssetIds = assetsToDelete.Select(i => i.CiId!).ToList()
                }, cancellationToken);

                _logger.LogInformation(
                  "Deleted {ItemCount} uploaded items for batch {Batch}",
                  assetsToDelete.Count,
                  batch);
            }
            catch (Exception ex)
            {
                // Any exception, including a canceled request, is only logged, so the loop moves
                // on to the next page and that page's items stay untrashed.
                _logger.LogWarning(
                    ex,
                    "Failed to delete uploaded items for batch {Batch}",
                    batch);
            }

            // The offset comes from the page number because nothing here changes the selected
            // rows, so each query sees the same ordered set.
            page++;
            assetsToDelete = await _dbContext.BatchItems
                .Where(bi => bi.BatchId == batch.Id)
                .Where(bi => bi.Direction == TransferDirection.Upload)
                .Where(bi => bi.Type == BatchItemType.Asset)
                .Where(bi => bi.CiId != null)
                .Where(bi => bi.ParentId == null)
                .OrderBy(bi => bi.Id)
                .Skip((page - 1) * 100)
                .Take(100)
                .ToListAsync();
        }
    }

    // Delete by ID
    private async System.Threading.Tasks.Task TryDeleteUploadedFoldersAsync(
        BatchTransfer batch,
        CancellationToken cancellationToken)
    {
        var page = 1;
        // Unlike the asset query, this one ignores ParentId, so nested folders are included as
        // well.
        var foldersToDelete = await _dbContext.BatchItems
            .Where(bi => bi.BatchId == batch.Id)
            .Where(bi => bi.Direction == TransferDirection.Upload)
            .Where(bi => bi.Type == BatchItemType.Folder)
            .Where(bi => bi.CiId != null)
            .OrderBy(bi => bi.Id)
            .Take(100)
            .ToListAsync();

        _logger.LogInformation(
            "Found {ItemCount} uploaded folders to delete for batch {Batch}",
            foldersToDelete.Count,
            batch);

        // This loop pages the same way as the asset loop, with 100 IDs per request, and ends on
        // the first empty page.
        while (foldersToDelete.Count > 0)
        {
            try
            {
                await _ciApi.TrashFoldersAsync(new TrashFoldersRequest
                {
                    FolderIds = foldersToDelete.Select(i => i.CiId!).ToList()
                }, cancellationToken);

                _logger.LogInformation(
                   "Deleted {ItemCount} uploaded folders for batch {Batch}",
                   foldersToDelete.Count,
                   batch);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                   ex,
                   "Failed to delete uploaded folders for batch {Batch}",
                   batch);
            }

            page++;
            foldersToDelete = await _dbContext.BatchItems
                .Where(bi => bi.BatchId == batch.Id)
                .Where(bi => bi.Direction == TransferDirection.Upload)
                .Where(bi => bi.Type == BatchItemType.Folder)
                .Where(bi => bi.CiId != null)
                .OrderBy(bi => bi.Id)
                .Skip((page - 1) * 100)
                .Take(100)
                .ToListAsync();
        }
    }

    /// <summary>
    /// Both checks must pass: the batch must be an upload and its status must be Canceled. If
    /// either check fails, an InvalidOperationException is thrown before any deletion.
    /// </summary>
    private void AssertCanDeleteBatch(BatchTransfer batch)
    {
        if (batch.Direction != TransferDirection.Upload)
        {
            throw new InvalidOperationException(
                "Can only delete files for upload batches.");
        }

        if (batch.TransferStatus != BatchTransferStatus.Canceled)
        {
            throw new InvalidOperationException(
                "Can only delete files for canceled batches.");
        }
    }
}
