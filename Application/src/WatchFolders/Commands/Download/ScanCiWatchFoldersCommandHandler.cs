/*
 * Mirrors one remote CI folder into the local watch folder per call: it picks the oldest enabled
 * download directory flagged for rescan, clears the flag, creates local directories for new remote
 * subfolders, then records new remote assets as pending files. Subfolders are scanned before
 * assets because the asset pass reads back every CI-linked directory of the watch folder,
 * including those just inserted. Any exception in either pass sets the flag again so a later call
 * retries the directory. Audit entries are sent before and after the scan, and directory counters
 * are updated through the sender after each insert.
 */
using Application.Downloads.Services;
using CiApi.Models;
using EFCore.BulkExtensions;

namespace Application.WatchFolders.Commands.Download;

public class ScanCiWatchFoldersCommandHandler : IRequestHandler<ScanCiWatchFoldersCommand>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ICiApiClient _ciApi;
    /// <summary>
    /// Supplies the creator id for directories made in the subfolder pass; it is dereferenced with
    /// ! and .Value, so a missing user id throws there and the directory is flagged for rescan.
    /// </summary>
    private readonly ICurrentUser _user;
    private readonly ISender _sender;
    private readonly ILogger<ScanCiWatchFoldersCommandHandler> _logger;

    /// <summary>
    /// Upper bound on rows per bulk insert call; for example 1,234 new files are written as batches
    /// of 500, 500 and 234.
    /// </summary>
    private const int BulkInsertBatchSize = 500;

    public ScanCiWatchFoldersCommandHandler(
        IApplicationDbContext dbContext,
        ICiApiClient ciApi,
        ICurrentUser user,
        ISender sender,
        ILogger<ScanCiWatchFoldersCommandHandler> logger)
    {
        _dbContext = dbContext;
        _ciApi = ciApi;
        _user = user;
        _sender = sender;
        _logger = logger;
    }

    public async Task Handle(ScanCiWatchFoldersCommand request, CancellationToken cancellationToken)
    {
        // Selecting the directory also clears and saves its rescan flag, so a later call moves on
        // to the next flagged directory instead of this one.
        var watchDir = await GetNextDirectoryToScanAsync(cancellationToken);
        if (watchDir is null)
            return;

        _logger.LogInformation("Scanning CI watch directory {WatchDirectoryId} (CI folder {CiFolderId})",
            watchDir.Id, watchDir.CiFolderId);

        await _sender.Send(new RecordAuditEntryCommand(
            "CI directory scan started.",
            watchDir.WatchFolderId,
            WatchAuditEventCategory.Discovery,
            watchDir.Path), cancellationToken);

        try
        {
            await ScanSubfoldersAsync(watchDir, cancellationToken);
            await ScanAssetsAsync(watchDir, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning CI watch directory {WatchDirectoryId}", watchDir.Id);
            // The catch takes every exception, cancellation included; the save uses
            // CancellationToken.None so the token that may have caused the failure cannot also
            // stop the flag from being stored.
            watchDir.NeedsRescan = true;
            await _dbContext.SaveChangesAsync(CancellationToken.None);
        }

        // Sent after both the success path and a caught failure, so this entry alone does not mean
        // the scan succeeded.
        await _sender.Send(new RecordAuditEntryCommand(
            "CI directory scan completed.",
            watchDir.WatchFolderId,
            WatchAuditEventCategory.Discovery,
            watchDir.Path), cancellationToken);
    }

    private async Task<WatchDirectory?> GetNextDirectoryToScanAsync(CancellationToken cancellationToken)
    {
        // Only one directory is taken per call, the oldest by CreatedOn among flagged, CI-linked
        // directories of enabled download folders.
        var watchDir = await _dbContext.WatchDirectories
            .Include(wd => wd.WatchFolder)
            .Where(wd => wd.WatchFolder.Status == WatchFolderStatus.Enabled)
            .Where(wd => wd.WatchFolder.Direction == WatchFolderDirection.DownloadFromCi)
            .Where(wd => wd.NeedsRescan)
            .Where(wd => wd.CiFolderId != null)
            .OrderBy(wd => wd.CreatedOn)
            .FirstOrDefaultAsync(cancellationToken);

        if (watchDir is null)
            return null;

        // The flag is cleared and saved before scanning; a failed scan sets it again, so the scan
        // is retried.
        watchDir.NeedsRescan = false;
        await _dbContext.SaveChangesAsync(cancellationToken);

        return watchDir;
    }

    private async Task ScanSubfoldersAsync(WatchDirectory watchDir, CancellationToken cancellationToken)
    {
        // Pages by offset until HasNextPage is false; 25,000 nodes take calls at offsets 0, 10,000
        // and 20,000, and every node is held in memory before any insert.
        const int pageSize = 10_000;
        long offset = 0;
        var tree = await _ciApi.GetFolderTreeAsync(watchDir.CiFolderId, pageSize, offset, cancellationToken);

        var allNodes = new List<FolderTreeNodeInfo>(tree.Items);

        while (tree.HasNextPage)
        {
            offset += pageSize;
            tree = await _ciApi.GetFolderTreeAsync(watchDir.CiFolderId, pageSize, offset, cancellationToken);
            allNodes.AddRange(tree.Items);
        }

        // An empty tree leaves the database and the parent counters unchanged.
        if (allNodes.Count == 0)
        {
            return;
        }

        var existingDirs = await _dbContext.WatchDirectories
            .Where(wd => wd.WatchFolderId == watchDir.WatchFolderId && wd.CiFolderId != null)
            .ToListAsync(cancellationToken);
        var existingCiFolderIds = existingDirs.Select(wd => wd.CiFolderId!).ToHashSet();

        // The root entry is added first; TryAdd then keeps it if a stored directory repeats its CI
        // id, and ignores any other repeated CI id.
        var ciIdToWatchDir = new Dictionary<string, WatchDirectory>
        {
            [watchDir.CiFolderId!] = watchDir
        };
        foreach (var existingDir in existingDirs)
            ciIdToWatchDir.TryAdd(existingDir.CiFolderId!, existingDir);

        // Nodes already mirrored for this watch folder are dropped before grouping. The root and
        // every previously mirrored directory are queued at the start, so a new node whose parent
        // was mirrored earlier is still reached in this pass.
        var nodesByParent = allNodes
            .Where(n => !existingCiFolderIds.Contains(n.Id))
            .GroupBy(n => n.ParentId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var queue = new Queue<string>(ciIdToWatchDir.Keys);

        while (queue.Count > 0)
        {
            var parentCiId = queue.Dequeue();

            // A parent is skipped when it has no new children or no known local directory;
            // children of an unknown parent stay unmirrored in this pass.
            if (!nodesByParent.TryGetValue(parentCiId, out var children) ||
                !ciIdToWatchDir.TryGetValue(parentCiId, out var parentWatchDir))
            {
                continue;
            }

            // Sibling paths are compared case-insensitively, so a new child "photos" beside an
            // existing "Photos" becomes "photos (1)".
            var seenPaths = await _dbContext.WatchDirectories
                .Where(wd => wd.ParentWatchDirectoryId == parentWatchDir.Id)
                .Select(wd => wd.Path)
                .ToHashSetAsync(StringComparer.OrdinalIgnoreCase, cancellationToken);

            // The Select is lazy; ToList runs it once, reserving names in seenPaths and creating
            // folders on disk in child order before anything is inserted.
            var toInsert = children.Select((node) =>
            {
                var sanitizedName = FileSanitizer.SanitizeFolderName(node.Name);
                var path = GetUniquePath(parentWatchDir.Path, sanitizedName, isDirectory: true, seenPaths);
                seenPaths.Add(path);
                // The remote folder stands locally too, even before any file lands in it.
                Directory.CreateDirectory(path);

                return new WatchDirectory
                {
                    Name = Path.GetFileName(path),
                    Path = path,
                    WatchFolderId = watchDir.WatchFolderId,
                    WatchFolder = watchDir.WatchFolder,
                    ParentWatchDirectoryId = parentWatchDir.Id,
                    ParentWatchDirectory = parentWatchDir,
                    CiFolderId = node.Id,
                    Size = 0,
                    FileCount = 0,
                    FolderCount = 0,
                    SyncStatus = WatchFolderSyncStatus.Completed,
                    CreatedById = _user.GetUserId()!.Value,
                    NeedsRescan = false
                };
            }).ToList();

            foreach (var batch in toInsert.Chunk(BulkInsertBatchSize))
            {
                // SetOutputIdentity asks the bulk insert to write generated Ids back onto the
                // entities; when a new directory is later dequeued as a parent, its Id becomes
                // ParentWatchDirectoryId for its own children.
                await _dbContext.BulkInsertEntitiesAsync(batch.ToList(), new BulkConfig
                {
                    SetOutputIdentity = true
                }, cancellationToken: cancellationToken);
            }

            // Zip pairs each node with the directory built from it, since the Select keeps child
            // order; enqueuing the child lets its own new subfolders be mirrored beneath it in the
            // same pass.
            foreach (var (node, dir) in children.Zip(toInsert))
            {
                ciIdToWatchDir[node.Id] = dir;
                queue.Enqueue(node.Id);
            }

            // The parent's counters grow only by the number of new child directories; the other
            // amounts are zero here.
            await _sender.Send(new UpdateDirectoryCountsCommand(
                parentWatchDir.Id,
                0,
                0,
                toInsert.Count,
                0,
                0), cancellationToken);
        }

        _logger.LogInformation("Inserted {Count} CI subdirectories for watch directory {WatchDirectoryId}",
            allNodes.Count - existingCiFolderIds.Count, watchDir.Id);
    }

    /// <summary>
    /// Returns parent/name if unseen, otherwise appends " (n)" with n counting from 1 until the
    /// path is unseen; for files the suffix goes before the extension, so with "report.pdf" and
    /// "report (1).pdf" taken the result is "report (2).pdf", while a directory gets the suffix on
    /// its whole name. Lookups use the set's own comparer, and the caller must add the result to
    /// reserve it.
    /// </summary>
    private static string GetUniquePath(string parentPath, string sanitizedName, bool isDirectory,
        HashSet<string> seenPaths)
    {
        var path = Path.Combine(parentPath, sanitizedName);
        if (!seenPaths.Contains(path))
            return path;

        var baseName = isDirectory ? sanitizedName : Path.GetFileNameWithoutExtension(sanitizedName);
        var extension = isDirectory ? string.Empty : Path.GetExtension(sanitizedName);
        var counter = 1;

        do
        {
            path = Path.Combine(parentPath, $"{baseName} ({counter}){extension}");
            counter++;
        } while (seenPaths.Contains(path));

        return path;
    }

    private async Task ScanAssetsAsync(WatchDirectory watchDir, CancellationToken cancellationToken)
    {
        // Every CI-linked directory of the watch folder is scanned here, not only the one picked,
        // including those inserted by the subfolder pass.
        var allWatchDirs = await _dbContext.WatchDirectories
            .Where(wd => wd.WatchFolderId == watchDir.WatchFolderId && wd.CiFolderId != null)
            .Select(d => new
            {
                d.Id,
                d.CiFolderId,
                d.Path,
                d.CreatedById
            })
            .ToListAsync(cancellationToken);

        var ciFolderIdToDir = allWatchDirs.ToDictionary(d => d.CiFolderId!, d => d);

        foreach (var dir in allWatchDirs)
        {
            // Assets already recorded for this directory are skipped by id; the set is loaded once
            // per directory and is not extended between pages.
            var existingCiAssetIds = await _dbContext.WatchFiles
                .Where(wf => wf.WatchDirectoryId == dir.Id && wf.CiAssetId != null)
                .Select(wf => wf.CiAssetId!)
                .ToHashSetAsync(cancellationToken);

            const int assetPageSize = 100;
            int assetOffset = 0;
            GetDownloadableAssetsByFolderIdResponse response;

            do
            {
                response = await _ciApi.GetDownloadableAssetsByFolderIdAsync(dir.CiFolderId!, new GetDownloadableAssetsByFolderIdRequestOptions
                {
                    Limit = assetPageSize,
                    Offset = assetOffset
                }, cancellationToken);

                // An empty page ends this directory even if more pages were reported.
                if (response.Items.Count == 0)
                    break;

                // Reloaded on each page so that names inserted from earlier pages count as taken.
                var seenPaths = await _dbContext.WatchFiles
                    .Where(wf => wf.WatchDirectoryId == dir.Id)
                    .Select(wf => wf.Path)
                    .ToHashSetAsync(StringComparer.OrdinalIgnoreCase, cancellationToken);

                var newFiles = response.Items
                    .Where(item => !existingCiAssetIds.Contains(item.Id))
                    .Select(item =>
                    {
                        var sanitizedName = FileSanitizer.SanitizeFileName(item.Name);
                        var path = GetUniquePath(dir.Path, sanitizedName, isDirectory: false, seenPaths);
                        seenPaths.Add(path);

                        // New files start Pending with a fresh correlation id and take the creator
                        // of their directory rather than the current user.
                        return new WatchFile
                        {
                            Name = Path.GetFileName(path),
                            Path = path,
                            WatchDirectoryId = dir.Id,
                            CiAssetId = item.Id,
                            CiFolderId = dir.CiFolderId,
                            Size = item.Size,
                            SyncStatus = WatchFolderSyncStatus.Pending,
                            CreatedById = dir.CreatedById,
                            CorrelationId = Guid.NewGuid().ToString(),
                            CreatedOn = DateTime.UtcNow
                        };
                    })
                    .ToList();

                if (newFiles.Count > 0)
                {
                    foreach (var batch in newFiles.Chunk(BulkInsertBatchSize))
                    {
                        await _dbContext.BulkInsertEntitiesAsync(batch.ToList(), cancellationToken: cancellationToken);
                    }

                    // Counters grow by the size sum and count of the new files on this page only.
                    await _sender.Send(new UpdateDirectoryCountsCommand(
                        dir.Id,
                        newFiles.Sum(f => f.Size),
                        newFiles.Count,
                        0,
                        0,
                        0), cancellationToken);
                }

                // The offset steps 0, 100, 200 and so on, and the loop stops once a response
                // reports no next page.
                if (response.HasNextPage)
                {
                    assetOffset += assetPageSize;
                }
            } while (response.HasNextPage);
        }
    }
}
