/*
 * Deletes the local files and folders that a canceled download batch left behind.
 * `DeleteDownloadedFilesAsync` loads the batch and throws unless it is a canceled download. It
 * then deletes each asset item's file page by page. Only after that does it remove the batch's
 * folder items that no longer contain any file. Failures on single paths are logged as warnings
 * and skipped, so one locked file doesn't stop the rest of the cleanup.
 */
using Application.Common.Interfaces;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public class DownloadBatchCleanupService(
    IApplicationDbContext dbContext,
    IFileSystemService fileSystemService,
    ILogger<DownloadBatchCleanupService> logger) : IDownloadBatchCleanupService
{
    public async Task DeleteDownloadedFilesAsync(long batchId, CancellationToken cancellationToken)
    {
        // Throws if the batch id does not exist, before any validation or deletion takes place.
        var batch = await dbContext.BatchTransfers.FindAsync([batchId], cancellationToken) ?? throw new InvalidOperationException("Batch not found.");
        AssertCanDeleteBatch(batch);

        logger.LogInformation("Starting cleanup of downloaded files for batch {Batch}", batch);
        // Files are deleted before directories, because a directory only qualifies for removal
        // once it holds no files. Running the steps in the other order would leave most folders in
        // place.
        await TryDeleteBatchFilesAsync(batch);
        await TryDeleteEmptyDownloadedDirectoriesAsync(batch);
    }

    private async Task TryDeleteBatchFilesAsync(BatchTransfer batch)
    {
        // Items are read in pages of 100 ordered by Id. The first query is page 1 with no skip,
        // and later pages skip (page - 1) * 100 rows, so page 3 skips 200. The database rows are
        // not removed, so skipping stays aligned across pages.
        var page = 1;
        // For use within the loop
        var batchItemsToDownload = await dbContext.BatchItems
            .Where(bi => bi.BatchId == batch.Id)
            .Where(bi => bi.Direction == TransferDirection.Download)
            .Where(bi => bi.Type == BatchItemType.Asset)
            .OrderBy(bi => bi.Id)
            .Take(100)
            .ToListAsync();
        logger.LogInformation("Found {FileCount} files to delete for batch {Batch}", batchItemsToDownload.Count, batch);

        // The loop ends when a page comes back empty, so a batch with no asset items does no file
        // work at all.
        while (batchItemsToDownload.Count > 0)
        {
            foreach (var batchItem in batchItemsToDownload)
            {
                try
                {
                    // Items whose file is already gone are skipped quietly, without logging a
                    // warning.
                    if (!fileSystemService.FileExists(batchItem.Path))
                        continue;

                    fileSystemService.DeleteFile(batchItem.Path);
                    logger.LogInformation("Deleted downloaded file at path: {Path}", batchItem.Path);
                }
                catch (Exception e)
                {
                    logger.LogWarning(e, "Failed to delete file at path: {Path}", batchItem.Path);
                    continue;
                }
            }

            page++;

            // Fetch another page for use within the loop
            batchItemsToDownload = await dbContext.BatchItems
               .Where(bi => bi.BatchId == batch.Id)
               .Where(bi => bi.Direction == TransferDirection.Download)
               .Where(bi => bi.Type == BatchItemType.Asset)
               .OrderBy(bi => bi.Id)
               .Skip((page - 1) * 100)
               .Take(100)
               .ToListAsync();
        }
    }

    private async Task TryDeleteEmptyDownloadedDirectoriesAsync(BatchTransfer batch)
    {
        // Only delete directories that were downloaded as part of this batch for a download batch
        // We need to collect all directories that were downloaded as part of this batch first
        var downloadedDirectoryPaths = await dbContext.BatchItems
            .Where(bi => bi.BatchId == batch.Id)
            .Where(bi => bi.Direction == TransferDirection.Download)
            .Where(bi => bi.Type == BatchItemType.Folder)
            .Select(bi => bi.Path)
            .Distinct()
            .ToListAsync();

        // Folder paths are reduced to a set so that each path is checked only once.
        var directoriesToDelete = downloadedDirectoryPaths.ToHashSet();
        logger.LogInformation("Found {DirectoryCount} downloaded directories to check for deletion for batch {Batch}",
            directoriesToDelete.Count, batch);

        foreach (var directoryPath in directoriesToDelete)
        {
            try
            {
                var directoryInfo = fileSystemService.GetDirectoryInfo(directoryPath);
                // A directory that no longer exists is skipped quietly.
                if (!fileSystemService.DirectoryExists(directoryPath))
                    continue;

                // The search covers all subdirectories. A folder is deleted only if no file exists
                // anywhere beneath it, and a folder that still holds user or leftover files is
                // left alone.
                var files = fileSystemService.SafeEnumerateFiles(directoryInfo, "*", SearchOption.AllDirectories);
                if (!files.Any())
                {
                    fileSystemService.DeleteDirectory(directoryPath);
                    logger.LogInformation("Deleted empty downloaded directory at path: {Path}", directoryPath);
                    continue;
                }

                logger.LogInformation("Downloaded directory at path: {Path} is not empty, skipping deletion", directoryPath);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to delete directory at path: {Path}", directoryPath);
                continue;
            }
        }
    }

    /// <summary>
    /// Both rules must hold: the batch is a download, and its status is Canceled. Any other batch
    /// throws before a single file is touched.
    /// </summary>
    private void AssertCanDeleteBatch(BatchTransfer batch)
    {
        if (batch.Direction != TransferDirection.Download)
        {
            throw new InvalidOperationException("Can only delete files for download batches.");
        }
        if (batch.TransferStatus != BatchTransferStatus.Canceled)
        {
            throw new InvalidOperationException("Can only delete files for canceled batches.");
        }
    }
}
