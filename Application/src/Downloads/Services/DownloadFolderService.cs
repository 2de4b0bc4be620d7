/*
 * Turns the current user's pending download batches into database rows and then into download
 * links, in three stages that callers run separately. PrepareFolderTreeAsync claims a batch and
 * reads the full tree of each of its folder rows from the CI API. It inserts the linked folders
 * the batch does not yet hold and adds file, folder and size totals to the batch. ScanFolderAsync
 * claims one pending folder, pages through its downloadable assets and bulk-inserts them as
 * Pending asset rows with unique sanitized paths. GetAssetDownloadUrls repeatedly takes asset rows
 * with no DownloadUrl, asks the API for links in parallel chunks and writes the results back.
 */
using CiApi;
using CiApi.Models;

using Application.Common.Interfaces;
using Application.Common.Models;
using Application.Helpers;
using Application.Services;
using Application.Users;
using Ardalis.GuardClauses;


using Domain.Entities;
using Domain.Enums;

using EFCore.BulkExtensions;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Downloads.Services;

public class DownloadFolderService : IDownloadFolderService
{
    private ICiApiClient _ciApi;
    private IApplicationDbContext _dbContext;
    private ICurrentUser _currentUser;
    private IFileSystemService _fileSystemService;
    private ILogger<DownloadFolderService> _logger;

    /// <summary>
    /// Every full path that SanitizeItemNameAndHandleCollisions has returned on this instance. It
    /// is never cleared or seeded from disk or the database, so collisions are found only among
    /// names this instance produced, across all folders and scans it has handled.
    /// </summary>
    private readonly HashSet<string> _existingPaths;
    private readonly SemaphoreSlim _getNextDownloadSemaphore;
    private readonly SemaphoreSlim _batchCountSemaphore;
    private readonly SemaphoreSlim _getNextFolderToScanSemaphore;

    public DownloadFolderService(
        ICiApiClient ciApi,
        IApplicationDbContext dbContext,
        ICurrentUser currentUser,
        IFileSystemService fileSystemService,
        ILogger<DownloadFolderService> logger
    )
    {
        _ciApi = ciApi;
        _dbContext = dbContext;
        _currentUser = currentUser;
        _fileSystemService = fileSystemService;
        _logger = logger;


        _existingPaths = new HashSet<string>();
        // Each semaphore has one slot, so it works as a lock around one step. It belongs to this
        // instance and does not exclude callers using another instance.
        _getNextDownloadSemaphore = new SemaphoreSlim(1, 1);
        _batchCountSemaphore = new SemaphoreSlim(1, 1);
        _getNextFolderToScanSemaphore = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Expands one claimed batch per call and does nothing when no batch of this user is waiting.
    /// </summary>
    public async Task PrepareFolderTreeAsync(CancellationToken cancellationToken)
    {
        var batch = await GetNextBatchToPrepareAsync(cancellationToken);
        if (batch is null)
        {
            return;
        }

        _logger.LogInformation(
            "Preparing batch download for batch: {@BatchId} - {@BatchName}",
            batch.Id,
            batch.Name
        );

        var batchClientPath = batch.ClientPath;

        // ClientPath is non-null here because the claim query filters out batches without one.
        if (!_fileSystemService.DirectoryExists(batchClientPath))
        {
            _fileSystemService.CreateDirectory(batchClientPath);
        }

        // Materialized before the loop, so only folder rows that exist at this point are expanded
        // and subfolders inserted by the calls below are not revisited. The calls run one at a
        // time, so the batch counters are not contended from here.
        var folderEntities = await _dbContext
            .BatchItems
            .Where(item => item.Type == BatchItemType.Folder)
            .Where(folder => folder.BatchId == batch.Id)
            .ToListAsync(cancellationToken);

        foreach (var folder in folderEntities)
        {
            await PrepareFolderDownloadAsync(
                batch,
                folder,
                cancellationToken);
        }

        // FileCount is the sum of the tree totals added by each folder call. Zero means nothing to
        // fetch, so the batch is completed at once, for example when two folders each report 0
        // files.
        if (batch.FileCount == 0)
        {
            batch.TransferStatus = BatchTransferStatus.Completed;
            batch.CompletedOn = DateTime.UtcNow;
        }

        // Writes the batch counters and any completion; the folder rows were already saved and
        // detached inside each call.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Handles at most one claimed folder per call and returns at once if none is pending. It
    /// creates the folder's local directory before fetching anything.
    /// </summary>
    public async Task ScanFolderAsync(CancellationToken cancellationToken)
    {
        var folder = await GetNextFolderToScanAsync(cancellationToken);
        if (folder is null)
        {
            return;
        }
        if (!_fileSystemService.DirectoryExists(folder.Path))
        {
            _fileSystemService.CreateDirectory(folder.Path);
        }
        _logger.LogInformation("Scanning folder: {@Folder}", folder.ToString());

        var pageSize = 100;
        var currentPage = 1;

        // Counts asset rows already stored under this folder by any earlier scan of it. This
        // number drives both the starting page and how many items of that page are skipped.
        var existingItemCount = await _dbContext
            .BatchItems
            .Where(item => item.ParentId == folder.Id)
            .Where(item => item.Type == BatchItemType.Asset)
            .CountAsync(cancellationToken);

        if (existingItemCount > 0)
        {
            _logger.LogInformation(
                "{@Folder}: {@Count} items already exist. Skipping the first {@Count} items.",
                folder,
                existingItemCount,
                existingItemCount
            );
            // Resumes after items stored by an earlier run. For example, 250 existing items with a
            // page size of 100 gives page 3, which is offset 200, and its first 50 items are skipped.
            currentPage = (existingItemCount / pageSize) + 1;
        }

        // The first page is fetched alone because its Count and HasNextPage decide how many
        // further pages to request.
        var response = await _ciApi.GetDownloadableAssetsByFolderIdAsync(
            folderId: folder.CiId,
            options: new GetDownloadableAssetsByFolderIdRequestOptions
            {
                Limit = pageSize,
                Offset = (currentPage - 1) * pageSize
            },
            cancellationToken
        );

        // Drops the part of the first fetched page that is already stored; with no existing rows
        // the remainder is 0 and nothing is skipped. MapAsset runs here in page order, which fixes
        // which duplicate name gets a numbered suffix.
        var assetsToAdd = response.Items.Skip(existingItemCount % pageSize).Select(item => MapAsset(item, folder)).ToList();

        if (response.HasNextPage)
        {
            // Count is the folder's total asset count. Example: 1234 assets give 1234 / 100 =
            // 12.34, rounded up to 13 pages.
            var totalPages = (int)Math.Ceiling((double)response.Count / pageSize);
            var pagesRemaining = totalPages - currentPage;

            var parallelBatchSize = 20;
            // Requests the remaining pages in groups of up to 20 at once. Example: starting on
            // page 1 with 45 pages gives groups 2–21, 22–41 and 42–45.
            for (var batchStart = currentPage + 1; batchStart <= totalPages; batchStart += parallelBatchSize)
            {
                var batchEnd = Math.Min(batchStart + parallelBatchSize - 1, totalPages);
                var tasks = new List<Task<GetDownloadableAssetsByFolderIdResponse>>();

                for (int p = batchStart; p <= batchEnd; p++)
                {
                    var pageNum = p;
                    tasks.Add(_ciApi.GetDownloadableAssetsByFolderIdAsync(
                        folderId: folder.CiId,
                        options: new GetDownloadableAssetsByFolderIdRequestOptions
                        {
                            Limit = pageSize,
                            Offset = (pageNum - 1) * pageSize
                        },
                        cancellationToken
                    ));
                }

                // WhenAll keeps results in request order and groups are appended one after
                // another, so assetsToAdd stays in page order. An exception from any request
                // leaves this method before anything is inserted.
                var batchRaw = await Task.WhenAll(tasks);

                assetsToAdd.AddRange(batchRaw.SelectMany(r => r.Items).Select(item => MapAsset(item, folder)));
            }
        }

        // CiIds of assets in the same batch, in any folder, that already finished downloading.
        // Matching new rows are dropped so they are not queued again, though MapAsset above has
        // already reserved their names in _existingPaths.
        var transferredCiAssetIds = await _dbContext
            .BatchItems
            .Where(item => item.BatchId == folder.BatchId)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.Direction == TransferDirection.Download)
            .Where(item => item.TransferStatus == TransferStatus.Completed)
            .Select(item => item.CiId)
            .ToHashSetAsync(cancellationToken);

        assetsToAdd = assetsToAdd
            .Where(asset => !transferredCiAssetIds.Contains(asset.CiId))
            .ToList();

        await _dbContext.BulkInsertEntitiesAsync(assetsToAdd, cancellationToken: cancellationToken);

        // Ready is set only after the insert, so a folder marked Ready already has its asset rows
        // stored.
        folder.TransferStatus = TransferStatus.InProgress;
        folder.PrepareStatus = PrepareStatus.Ready;

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Runs until a query finds no eligible asset of the current user. An eligible asset is in an
    /// in-progress download batch, is not Completed, Canceled or Failed, and has a blank
    /// DownloadUrl; each pass takes the oldest 2000 by CreatedOn. Rows stop matching once they hold
    /// a non-blank DownloadUrl, reach one of those statuses, or their batch leaves InProgress.
    /// </summary>
    public async Task GetAssetDownloadUrls(CancellationToken cancellationToken)
    {
        const int chunkSize = 100;
        const int parallelBatchSize = 20;

        // 2000 rows per pass means at most 20 chunks of 100, so at most 20 API requests are in
        // flight at once.
        var totalProcessed = chunkSize * parallelBatchSize;
        var fetchedCount = 1;

        while (true)
        {
            var assets = await _dbContext
                .BatchItems
                .Where(item => item.CreatedById == _currentUser.GetUserId()!.Value)
                .Where(item => item.Type == BatchItemType.Asset)
                .Where(item => item.Direction == TransferDirection.Download)
                .Where(item => item.Batch!.TransferStatus == BatchTransferStatus.InProgress)
                .Where(item => item.TransferStatus != TransferStatus.Completed
                    && item.TransferStatus != TransferStatus.Canceled
                    && item.TransferStatus != TransferStatus.Failed)
                .Where(item => string.IsNullOrWhiteSpace(item.DownloadUrl))
                .OrderBy(item => item.CreatedOn)
                .Take(totalProcessed)
                .ToListAsync(cancellationToken);

            if (assets.Any())
            {
                _logger.LogInformation("Fetching download URLs for {Count} assets", assets.Count);
            }
            else
            {
                break;
            }

            // Example: 2000 rows give 20 chunks of 100; 250 rows give chunks of 100, 100 and 50.
            var chunks = assets
                .Chunk(chunkSize)
                .ToList();

            var tasks = chunks
                .Select(chunk => _ciApi.BulkDownloadAssetsAsync(
                    new BulkAssetDownloadRequest
                    {
                        AssetIds = chunk
                            .Select(a => a.CiId)
                            .ToList()
                    },
                    cancellationToken
                ))
                .ToList();

            // All chunk requests run together; if one throws, the method exits and nothing from
            // this pass is written.
            var responses = await Task.WhenAll(tasks);

            // Results from all chunks are merged and keyed by asset Id. ToDictionary throws if the
            // same Id appears twice across the responses, for example when two selected rows carry
            // the same CiId.
            var itemDownloadInfoDict = responses
                .SelectMany(r => r.Items)
                .ToDictionary(
                    item => item.Id,
                    item => item
                );

            var failedDownloadInfoDict = responses
                .SelectMany(r => r.Errors)
                .ToDictionary(
                    item => item.Id,
                    item => item
                );

            // Each asset falls into one of three cases: a returned item, a reported error, or
            // neither.
            foreach (var asset in assets)
            {
                // Ready even for errors and missing results, so the batch can still end Failed.
                asset.PrepareStatus = PrepareStatus.Ready;
                // Lookup is by CiId, so rows sharing a CiId receive the same result.
                if (itemDownloadInfoDict.TryGetValue(asset.CiId, out var downloadInfo))
                {
                    asset.PreparedOn = DateTime.UtcNow;
                    AssignDownloadInfoToAsset(asset, downloadInfo);
                }
                else if (failedDownloadInfoDict.TryGetValue(asset.CiId, out var failedInfo))
                {
                    _logger.LogWarning(
                        "Failed to get download info for asset: {@AssetId} - {@AssetName}. Error: {@Error}",
                        asset.CiId,
                        asset.Name,
                        failedInfo
                    );
                    // Both failure paths clear IsDownloadable; only this one passes the API's
                    // error code and message on to Fail.
                    asset.IsDownloadable = false;
                    asset.Fail(failedInfo.ErrorCode, failedInfo.ErrorMessage);
                }
                else
                {
                    _logger.LogWarning(
                        "Missing download info for asset: {@AssetId} - {@AssetName}",
                        asset.CiId,
                        asset.Name
                    );
                    asset.IsDownloadable = false;
                    asset.Fail();
                }
            }

            // Writes only the listed columns, so a property changed above or by Fail that is not
            // in this list is not saved. Adding a field to AssignDownloadInfoToAsset needs a
            // matching entry here.
            await _dbContext.BulkUpdateEntitiesAsync(
                assets,
                new BulkConfig
                {
                    PropertiesToInclude = new List<string>
                    {
                        nameof(BatchItem.PrepareStatus),
                        nameof(BatchItem.PreparedOn),
                        nameof(BatchItem.DownloadUrl),
                        nameof(BatchItem.IsDownloadable),
                        nameof(BatchItem.IsArchiving),
                        nameof(BatchItem.IsArchived),
                        nameof(BatchItem.IsRestoring),
                        nameof(BatchItem.IsIncomplete),
                        nameof(BatchItem.IsExecutableFile),
                        nameof(BatchItem.IsVirusDetected),
                        nameof(BatchItem.IsUploading),
                        nameof(BatchItem.HasInsufficientDownloadRights),
                        nameof(BatchItem.TransferStatus),
                        nameof(BatchItem.VerificationStatus),
                        nameof(BatchItem.FailedOn),
                        nameof(BatchItem.ErrorCode),
                        nameof(BatchItem.ErrorMessage),
                        nameof(BatchItem.FailureReasonCode),
                        nameof(BatchItem.CanRetry),
                    }
                },
                cancellationToken: cancellationToken
            );

            fetchedCount++;
        }
    }

    /// <summary>
    /// Builds a new Pending asset row under folder from one API item. itemName is the full unique
    /// path under folder.Path, not a bare name, so Name takes only its file-name part. A folder
    /// without a RootFolder is treated as the root itself, and folder.Batch was loaded through
    /// Include by the claim query.
    /// </summary>
    private BatchItem MapAsset(BulkAssetDownloadItem item, BatchItem folder)
    {
        var itemName = SanitizeItemNameAndHandleCollisions(
            folder.Path,
            item.Name,
            false
        );

        return new BatchItem
        {
            CiId = item.Id,
            Name = Path.GetFileName(itemName),
            TransferStatus = TransferStatus.Pending,
            PrepareStatus = PrepareStatus.Pending,
            VerificationStatus = VerificationStatus.Pending,
            CreatedById = _currentUser.GetUserId()!.Value,
            BatchId = folder.BatchId,
            Batch = folder.Batch,
            Direction = TransferDirection.Download,
            CiMd5Checksum = item.Md5Checksum,
            ParentId = folder.Id,
            Parent = folder,
            RootFolderId = folder.RootFolderId ?? folder.Id,
            RootFolder = folder.RootFolder ?? folder,
            CiSpaceId = folder.CiSpaceId,
            Path = System.IO.Path.Combine(folder.Path, itemName),
            ServerAbsolutePath = ServerPathHelper.ResolveBatchItemServerPath(
                itemName,
                folder.ServerAbsolutePath,
                TransferDirection.Download
            ),
            FolderPath = folder.Path,
            Type = BatchItemType.Asset,
            ParentCiFolderId = folder.CiId,
            Size = item.Size,
            OverrideExistingFile = true,
            IsFromCatalog = folder.IsFromCatalog,
        };
    }

    /// <summary>
    /// Copies the API's state flags onto the asset and queues it. DownloadUrl is taken from
    /// Location even when the item is not downloadable; in that case Fail runs last, after the
    /// status has been set to Queued.
    /// </summary>
    private void AssignDownloadInfoToAsset(BatchItem asset, BulkAssetDownloadItem downloadInfo)
    {
        asset.TransferStatus = TransferStatus.Queued;
        asset.PrepareStatus = PrepareStatus.Ready;
        asset.DownloadUrl = downloadInfo.Location;
        asset.IsDownloadable = downloadInfo.IsDownloadable;
        asset.IsArchiving = downloadInfo.IsArchiving;
        asset.IsArchived = downloadInfo.IsArchived;
        asset.IsRestoring = downloadInfo.IsRestoring;
        asset.IsIncomplete = downloadInfo.IsIncomplete;
        asset.IsExecutableFile = downloadInfo.IsExecutableFile;
        asset.IsVirusDetected = downloadInfo.IsVirusDetected;
        asset.IsUploading = downloadInfo.IsUploading;
        asset.HasInsufficientDownloadRights = downloadInfo.HasInsufficientDownloadRights;

        if (!downloadInfo.IsDownloadable)
        {
            asset.Fail();
        }
    }

    /// <summary>
    /// Claims one pending download folder of the current user in an in-progress batch. No ordering
    /// is applied, so the database picks which match comes first. Preparing is saved before the
    /// semaphore is released, so a second caller on this instance cannot claim the same folder.
    /// </summary>
    private async Task<BatchItem?> GetNextFolderToScanAsync(CancellationToken cancellationToken)
    {
        await _getNextFolderToScanSemaphore.WaitAsync(cancellationToken);
        try
        {
            var folder = await _dbContext
                .BatchItems
                .Include(item => item.Batch)
                .Where(item => item.CreatedById == _currentUser.GetUserId()!.Value)
                .Where(item => item.Type == BatchItemType.Folder)
                .Where(item => item.Batch!.TransferStatus == BatchTransferStatus.InProgress)
                .Where(item => item.PrepareStatus == PrepareStatus.Pending)
                .Where(item => item.Direction == TransferDirection.Download)
                .FirstOrDefaultAsync(cancellationToken);

            if (folder is null)
            {
                return null;
            }
            folder.PrepareStatus = PrepareStatus.Preparing;

            await _dbContext.SaveChangesAsync(cancellationToken);

            return folder;
        }
        finally
        {
            _getNextFolderToScanSemaphore.Release();
        }
    }

    /// <summary>
    /// Reads the folder's whole subtree from the API in pages of 10,000 items and appends later
    /// pages to the first page's Items list. The totals come from the first response only. Example:
    /// the third page uses offset 10,000 × 2 = 20,000.
    /// </summary>
    private async Task PrepareFolderDownloadAsync(
        BatchTransfer batch,
        BatchItem folder,
        CancellationToken cancellationToken)
    {
        const int pageSize = 10_000;

        var currentPage = 1;

        var folderTree = await _ciApi.GetFolderTreeAsync(
            folderId: folder.CiId,
            limit: pageSize,
            offset: 0,
            cancellationToken
        );

        var totalFiles = folderTree.TotalFiles;
        var totalSizeInBytes = folderTree.TotalFileSizeInBytes;

        var nextFolderTree = folderTree;
        while (nextFolderTree.HasNextPage)
        {
            currentPage++;

            nextFolderTree = await _ciApi.GetFolderTreeAsync(
                folderId: folder.CiId,
                limit: pageSize,
                offset: pageSize * (currentPage - 1),
                cancellationToken
            );

            folderTree.Items.AddRange(nextFolderTree.Items);
        }

        // ClientPath is non-null here because GetNextBatchToPrepareAsync excludes batches without
        // one.
        var folderTreeBuilder = new FolderTreeBuilder(_fileSystemService);

        var linkedFolders = folderTreeBuilder
            .LinkFolderTree(
                folder,
                folderTree.Items,
                batch,
                batch.ClientPath!,
                batch.CiSpaceId,
                TransferDirection.Download,
                _currentUser
            )
            .ToList();

        // Folders already in the batch, including the one being expanded, are filtered out by
        // CiId, so a repeated expansion does not insert the same CI folder twice.
        var existingCiFolderIds = await _dbContext
            .BatchItems
            .Where(item => item.BatchId == batch.Id)
            .Where(item => item.Type == BatchItemType.Folder)
            .Select(item => item.CiId)
            .ToHashSetAsync(cancellationToken);

        linkedFolders = linkedFolders
            .Where(f => !existingCiFolderIds.Contains(f.CiId))
            .ToList();

        // Added through the change tracker, so each folder is inserted after its parent and gets
        // its ParentId; detaching them afterwards keeps the later SaveChangesAsync from writing
        // them again.
        _dbContext.BatchItems.AddRange(linkedFolders);
        await _dbContext.SaveChangesAsync(cancellationToken);
        _dbContext.UntrackEntities(linkedFolders);
        // The expanded folder is detached as well, so the final SaveChangesAsync in
        // PrepareFolderTreeAsync does not write this folder row.
        _dbContext.UntrackEntities([folder]);

        // The counters are updated under a lock. FileCount and Size take the API's tree totals,
        // while FolderCount adds only the folders inserted above.
        await _batchCountSemaphore.WaitAsync(cancellationToken);
        try
        {
            batch.FileCount += totalFiles;
            batch.FolderCount += linkedFolders.Count;
            batch.Size += totalSizeInBytes;
        }
        finally
        {
            _batchCountSemaphore.Release();
        }
    }

    /// <summary>
    /// Claims the oldest pending download batch of the current user that has a ClientPath.
    /// Preparing is saved inside the lock, so a concurrent call on this instance finds the next
    /// batch instead.
    /// </summary>
    private async Task<BatchTransfer?> GetNextBatchToPrepareAsync(CancellationToken cancellationToken)
    {
        await _getNextDownloadSemaphore.WaitAsync(cancellationToken);
        try
        {
            var batch = await _dbContext
                .BatchTransfers
                .Where(b => b.CreatedById == _currentUser.GetUserId()!.Value)
                .Where(b => b.TransferStatus == BatchTransferStatus.InProgress)
                .Where(b => b.Direction == TransferDirection.Download)
                .Where(b => b.PrepareStatus == PrepareStatus.Pending)
                .Where(b => b.ClientPath != null)
                .OrderBy(b => b.CreatedOn)
                .FirstOrDefaultAsync(cancellationToken);

            if (batch is null)
            {
                return null;
            }

            batch.PrepareStatus = PrepareStatus.Preparing;

            await _dbContext.SaveChangesAsync(cancellationToken);

            return batch;
        }
        finally
        {
            _getNextDownloadSemaphore.Release();
        }
    }

    /// <summary>
    /// Returns a full path under path, not a bare name. The sanitized name gets a number before its
    /// extension until the path is unused in _existingPaths. Example: a second report.pdf becomes
    /// report (1).pdf, and a third tries (1) then becomes report (2).pdf. The default HashSet
    /// comparer is ordinal, so names differing only in case do not collide.
    /// </summary>
    private string SanitizeItemNameAndHandleCollisions(
        string path,
        string name,
        bool isDirectory
    )
    {
        var sanitizedName = isDirectory ?
            FileSanitizer.SanitizeFolderName(name) :
            FileSanitizer.SanitizeFileName(name);

        var itemPath = Path.Combine(path, sanitizedName);

        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(sanitizedName);
        var extension = Path.GetExtension(sanitizedName);

        if (_existingPaths.Contains(itemPath))
        {
            var counter = 1;

            while (_existingPaths.Contains(itemPath))
            {
                itemPath = Path.Combine(path, $"{fileNameWithoutExtension} ({counter}){extension}");
                counter++;
            }
        }

        // The path stays reserved even if the caller later drops the row, as ScanFolderAsync does
        // for completed assets.
        _existingPaths.Add(itemPath);

        return itemPath;
    }
}
