/*
 * Scans one watch directory that is flagged for rescan, chosen from enabled upload folders with
 * the oldest CreatedOn first, and records what it finds in the database. Files and subdirectories
 * found under its path are handled in chunks of 500. Each chunk is checked against stored paths,
 * and only unseen ones are bulk-inserted. New files add to the directory's size and file count.
 * New subdirectories are stored with NeedsRescan set, so a later call of this handler scans them.
 * The totals are then pushed to the parent directory, and audit entries mark the start and end of
 * the scan.
 */
using AutoMapper;
using Domain.Entities;
using Domain.Enums;
using System.Diagnostics;

namespace Application.WatchFolders.Commands;

public class ScanWatchDirectoriesCommandHandler : IRequestHandler<ScanWatchDirectoriesCommand>
{
    private readonly IFileSystemService fileSystem;
    private readonly IApplicationDbContext dbContext;
    private readonly ICurrentUser user;
    private readonly ISender sender;
    private readonly ILogger<ScanWatchDirectoriesCommandHandler> logger;

    public ScanWatchDirectoriesCommandHandler(
        IFileSystemService fileSystem,
        IApplicationDbContext dbContext,
        ICurrentUser user,
        ISender sender,
        ILogger<ScanWatchDirectoriesCommandHandler> logger)
    {
        this.fileSystem = fileSystem;
        this.dbContext = dbContext;
        this.user = user;
        this.sender = sender;
        this.logger = logger;
    }

    /// <summary>
    /// Processes at most one directory per call and returns without auditing when none qualifies.
    /// </summary>
    public async Task Handle(ScanWatchDirectoriesCommand request, CancellationToken cancellationToken)
    {
        var watchDir = await GetNextDirectoryToScanAsync(cancellationToken);

        if (watchDir is null)
        {
            return;
        }

        logger.LogInformation("Scanning watch directory {WatchDirectoryId} at path {Path}", watchDir.Id, watchDir.Path);

        var stopwatch = Stopwatch.StartNew();

        await sender.Send(new RecordAuditEntryCommand(
            "Directory scan started.",
            watchDir.WatchFolderId,
            WatchAuditEventCategory.Discovery,
            watchDir.Path), cancellationToken);

        var dirInfo = fileSystem.GetDirectoryInfo(watchDir.Path);

        var insertedFiles = new List<WatchFile>();

        // Chunks of 500 bound the size of each existence query and bulk insert. Saving after every
        // chunk persists the tracked directory's running counters as the scan goes.
        foreach (var fileChunk in fileSystem.SafeEnumerateFiles(dirInfo).Chunk(500))
        {
            var inserted = await InsertFileBatchAsync(watchDir, fileChunk, cancellationToken);
            insertedFiles.AddRange(inserted);

            foreach (var file in inserted)
            {
                // Only newly inserted files add to the counters. For example, files of 10 and 20
                // bytes in a chunk add 30 to Size and 2 to FileCount.
                watchDir.Size += file.Size;
                watchDir.FileCount++;
            }

            // FileCount includes files counted before this scan, so a directory that already had
            // files is also set back to Pending.
            if (watchDir.FileCount > 0)
            {
                watchDir.SyncStatus = WatchFolderSyncStatus.Pending;
            }

            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // Materialise directories into a list.
        var allSubdirs = fileSystem.SafeEnumerateDirectories(dirInfo).ToList();
        var insertedSubdirs = new List<WatchDirectory>();

        foreach (var dirChunk in allSubdirs.Chunk(500))
        {
            var inserted = await InsertSubdirBatchAsync(watchDir, dirChunk, cancellationToken);
            insertedSubdirs.AddRange(inserted);
            // Bulk inserts bypass the change tracker. Attaching the new rows unchanged lets later
            // saves see them without writing back over what another worker has set meanwhile,
            // such as their CiFolderId.
            dbContext.WatchDirectories.AttachRange(inserted);

            foreach (var subdir in inserted)
            {
                // Adds one per newly inserted subdirectory. Existing ones were filtered out by the
                // batch query.
                watchDir.FolderCount++;
            }

            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // Propagate this directory's size and counts up to its parent
        if (insertedFiles.Count > 0 || insertedSubdirs.Count > 0)
        {
            // A directory with no parent has nothing to propagate to, so only its own counters
            // change.
            if (watchDir.ParentWatchDirectoryId is not null)
            {
                // Sends this run's new totals, such as 30 bytes, 2 files and 1 subdirectory,
                // rather than the directory's cumulative values.
                await sender.Send(new UpdateDirectoryCountsCommand(
                    watchDir.ParentWatchDirectoryId.Value,
                    insertedFiles.Sum(f => f.Size),
                    insertedFiles.Count,
                    insertedSubdirs.Count,
                    0,
                    0), cancellationToken);
            }
        }

        stopwatch.Stop();
        logger.LogInformation(
            "Completed scan of watch directory {WatchDirectoryId}. New files: {FileCount}, new subdirs: {SubdirCount}, duration: {Duration}ms",
            watchDir.Id,
            insertedFiles.Count,
            insertedSubdirs.Count,
            stopwatch.ElapsedMilliseconds);

        // The closing audit entry reuses the elapsed time that was logged above.
        await sender.Send(new RecordAuditEntryCommand(
            $"Directory scan completed in {stopwatch.ElapsedMilliseconds}ms — {insertedFiles.Count} new file(s), {insertedSubdirs.Count} new subdirectory(ies) discovered.",
            watchDir.WatchFolderId,
            WatchAuditEventCategory.Discovery,
            watchDir.Path), cancellationToken);
    }

    /// <summary>
    /// Picks the oldest flagged directory and clears its flag before any scanning, so the next call
    /// moves on to another one. If this scan fails later, the flag stays cleared.
    /// </summary>
    private async Task<WatchDirectory?> GetNextDirectoryToScanAsync(CancellationToken cancellationToken)
    {
        var watchDir = await dbContext.WatchDirectories
            .Include(wd => wd.WatchFolder)
            .Where(wd => wd.WatchFolder.Status == WatchFolderStatus.Enabled)
            .Where(wd => wd.WatchFolder.Direction == WatchFolderDirection.UploadToCi)
            .Where(wd => wd.NeedsRescan)
            .OrderBy(wd => wd.CreatedOn)
            .FirstOrDefaultAsync(cancellationToken);

        if (watchDir is null)
        {
            return null;
        }

        watchDir.NeedsRescan = false;
        await dbContext.SaveChangesAsync(cancellationToken);
        return watchDir;
    }

    private async Task<List<WatchFile>> InsertFileBatchAsync(
        WatchDirectory watchDir,
        IFileInfo[] files,
        CancellationToken cancellationToken)
    {
        // The set removes duplicate paths and is used by the database query that follows.
        var paths = files.Select(f => f.FullName).ToHashSet();

        // For files, existing paths are looked up only within this directory.
        var existingPaths = await dbContext.WatchFiles
            .Where(wf => wf.WatchDirectoryId == watchDir.Id && paths.Contains(wf.Path))
            .Select(wf => wf.Path)
            .ToHashSetAsync(cancellationToken);

        var toInsert = files
            .Where(f => !existingPaths.Contains(f.FullName))
            .Select(f => new WatchFile
            {
                WatchDirectoryId = watchDir.Id,
                Name = f.Name,
                Path = f.FullName,
                Size = f.Length,
                CreatedOn = f.CreationTimeUtc,
                CorrelationId = Guid.NewGuid().ToString(),
                CreatedById = user.GetUserId()!.Value,
                SyncStatus = WatchFolderSyncStatus.Pending,
            })
            .ToList();

        // SetOutputIdentity has generated keys written back into the new objects, so the returned
        // entities carry Ids that later steps can use.
        await dbContext.BulkInsertEntitiesAsync(toInsert, new BulkConfig { SetOutputIdentity = true }, cancellationToken: cancellationToken);

        return toInsert;
    }

    private async Task<List<WatchDirectory>> InsertSubdirBatchAsync(
        WatchDirectory parent,
        IDirectoryInfo[] dirs,
        CancellationToken cancellationToken)
    {
        var paths = dirs.Select(d => d.FullName).ToHashSet();

        // For subdirectories, paths are matched across the whole watch folder, not just this
        // parent, so a path stored under any directory of the folder is skipped.
        var existingPaths = await dbContext.WatchDirectories
            .Where(wd => wd.WatchFolderId == parent.WatchFolderId && paths.Contains(wd.Path))
            .Select(wd => wd.Path)
            .ToHashSetAsync(cancellationToken);

        // Each new subdirectory starts with zero counters and Pending status. NeedsRescan true
        // queues it for the selection query, ordered by its file-system creation time.
        var toInsert = dirs
            .Where(d => !existingPaths.Contains(d.FullName))
            .Select(d => new WatchDirectory
            {
                Name = d.Name,
                Path = d.FullName,
                Size = 0,
                FileCount = 0,
                FolderCount = 0,
                CreatedOn = d.CreationTimeUtc,
                CreatedById = user.GetUserId()!.Value,
                SyncStatus = WatchFolderSyncStatus.Pending,
                WatchFolderId = parent.WatchFolderId,
                WatchFolder = parent.WatchFolder,
                ParentWatchDirectoryId = parent.Id,
                ParentWatchDirectory = parent,
                NeedsRescan = true
            })
            .ToList();

        await dbContext.BulkInsertEntitiesAsync(toInsert, new BulkConfig { SetOutputIdentity = true }, cancellationToken: cancellationToken);

        return toInsert;
    }
}
