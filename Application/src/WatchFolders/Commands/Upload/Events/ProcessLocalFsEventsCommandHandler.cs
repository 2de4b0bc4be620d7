using Application.Common.Interfaces;
using Application.Services;
using Domain.Entities;
using Domain.Enums;
using EFCore.BulkExtensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Upload.Events;
public class ProcessLocalFsEventsCommandHandler(
    IApplicationDbContext dbContext,
    IFileSystemService fileSystem,
    ISender sender,
    ILogger<ProcessLocalFsEventsCommandHandler> logger) : IRequestHandler<ProcessLocalFsEventsCommand>
{
    private readonly IApplicationDbContext _dbContext = dbContext;
    private readonly IFileSystemService _fileSystem = fileSystem;
    private readonly ISender _sender = sender;
    private readonly ILogger<ProcessLocalFsEventsCommandHandler> _logger = logger;

    public async Task Handle(ProcessLocalFsEventsCommand request, CancellationToken cancellationToken)
    {
        // The batch is capped at 100 events taken in Id order, and grouping happens after the cap,
        // so duplicates beyond the first 100 wait for a later run. Groups key on resource path,
        // previous path and kind, so a Create and a Delete of the same path both survive
        // deduplication.
        var eventGroups = await _dbContext.LocalFsEvents
            .Include(e => e.WatchFolder)
                .ThenInclude(e => e.RootDirectory)
            .Where(e => e.WatchFolder.Status == WatchFolderStatus.Enabled)
            .Where(e => e.ProcessStatus == LocalFsEventProcessStatus.Pending)
            .OrderBy(e => e.Id)
            .Take(100)
            .GroupBy(e => new { e.ResourcePath, e.PreviousResourcePath, e.Kind })
            .ToListAsync(cancellationToken);

        List<LocalFsEvent> dbEvents = DeduplicateEvents(eventGroups);

        if (dbEvents.Count == 0) return;

        _logger.LogInformation("Processing {Count} local file system events", dbEvents.Count);


        // Each event is saved on its own, so one failure does not roll back events already
        // processed in this batch.
        foreach (var fsEvent in dbEvents)
        {
            try
            {
                await ProcessEventAsync(fsEvent, cancellationToken);

                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing local file system event with ID {EventId}", fsEvent.Id);

                // Detach the failed event so we can continue processing the rest of the events without causing tracking issues
                _dbContext.ClearChangeTracker();

                // Attach a clean copy of the failed event to mark it as failed and save the changes to the database
                _dbContext.TrackEntities([fsEvent]);
                // The change tracker was just cleared, so any entities created or edited for this
                // event before the throw are dropped; only the Failed status is written.
                fsEvent.Fail();
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }

    }

    private async Task ProcessEventAsync(LocalFsEvent fsEvent, CancellationToken cancellationToken)
    {
        var watchFolder = await _dbContext.WatchFolders
            .Include(wf => wf.RootDirectory)
            .FirstOrDefaultAsync(wf => wf.Id == fsEvent.WatchFolderId, cancellationToken);

        if (watchFolder == null)
        {
            _logger.LogWarning("No matching watch folder found for local file system event with ID {EventId} and path {EventPath}", fsEvent.Id, fsEvent.ResourcePath);
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;
            // Do we want to keep the event around for scenarios where the watch folder might be re-added with the same path, and the events could then be processed then?
            // Or do we just want to skip it immediately?
            await _sender.Send(new RecordAuditEntryCommand(
                    "Skipped - no matching watch folder found for this path.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath,
                    PreviousResourcePath: fsEvent.PreviousResourcePath
                ), cancellationToken);
            return;
        }

        // The parent directory path is what gets resolved, not the item itself. For "/w/a/b.txt"
        // this is "/w/a". GetDirectoryName returns null for a root path, and that null flows into
        // the lookup below.
        var filePath = Path.GetDirectoryName(fsEvent.ResourcePath);

        // First try to find the watch directory from new resource path, if that fails and the event is a move event, try to find it based on the previous path (which is the new path of the parent directory)
        var matchingWatchDirectory = await FindOrCreateParentDirectoryAsync(filePath, watchFolder, cancellationToken);


        // This will happen if the resource path is on the watch folder root or if it was a move event that moved the item out of the watch folder
        if (matchingWatchDirectory == null)
        {
            // Only Move events get a second chance through the previous path; every other kind
            // with no resolvable parent is skipped.
            if (fsEvent.Kind == LocalFsEventType.Moved && fsEvent.PreviousResourcePath != null)
            {
                var previousFilePath = Path.GetDirectoryName(fsEvent.PreviousResourcePath);
                // This may resolve the old parent, so the move handlers can end up re-parenting
                // the item under its previous directory.
                matchingWatchDirectory = await FindOrCreateParentDirectoryAsync(previousFilePath, watchFolder, cancellationToken);
            }

            if (matchingWatchDirectory == null)
            {
                _logger.LogWarning("No matching watch directory found for local file system event with ID {EventId} and path {EventPath}", fsEvent.Id, fsEvent.ResourcePath);
                fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;
                await _sender.Send(new RecordAuditEntryCommand(
                        "Skipped - no matching watch directory found for this path.",
                        fsEvent.WatchFolderId,
                        Category: WatchAuditEventCategory.Materialization,
                        ResourcePath: fsEvent.ResourcePath,
                        PreviousResourcePath: fsEvent.PreviousResourcePath
                    ), cancellationToken);
                return;
            }
        }

        // A file counts as existing only under this exact parent directory, while a directory
        // counts as existing anywhere in the watch folder.
        var exists = await ItemExistsAsync(fsEvent, matchingWatchDirectory, cancellationToken);

        if (fsEvent.Kind == LocalFsEventType.Created && exists == false)
        {
            if (fsEvent.IsDirectory)
            {
                // The new directory is added but not saved here; the caller's SaveChangesAsync
                // persists it together with the status change. NeedsRescan is set so its contents
                // are picked up later, since this Create event only describes the directory
                // itself.
                var watchDirectory = _dbContext.WatchDirectories.Add(new WatchDirectory
                {
                    WatchFolderId = matchingWatchDirectory.WatchFolderId,
                    ParentWatchDirectory = matchingWatchDirectory,
                    Path = fsEvent.ResourcePath,
                    Name = Path.GetFileName(fsEvent.ResourcePath),
                    CreatedOn = DateTime.UtcNow,
                    CreatedById = matchingWatchDirectory.CreatedById,
                    FileCount = 0,
                    FolderCount = 0,
                    Size = 0,
                    SyncStatus = WatchFolderSyncStatus.Pending,
                    NeedsRescan = true
                }).Entity;

                // Counts are updated through a separate command by parent Id. For a parent that
                // was just created, that Id is the value assigned by the earlier save inside
                // FindOrCreateParentDirectoryAsync.
                await _sender.Send(new UpdateDirectoryCountsCommand(
                        matchingWatchDirectory.Id,
                        0,
                        0,
                        1
                    ), cancellationToken);

                await _sender.Send(new RecordAuditEntryCommand(
                        "Folder queued for upload.",
                        fsEvent.WatchFolderId,
                        Category: WatchAuditEventCategory.Planning,
                        ResourcePath: watchDirectory.Path
                    ), cancellationToken);
            }
            else
            {
                // The file is read from disk at processing time, so Size reflects the current
                // length rather than the length when the event was queued. If the file is already
                // gone, this call can throw and the event is marked failed.
                var info = _fileSystem.GetFileInfo(fsEvent.ResourcePath);
                var watchFile = _dbContext.WatchFiles.Add(new WatchFile
                {
                    WatchDirectoryId = matchingWatchDirectory.Id,
                    Path = fsEvent.ResourcePath,
                    Name = Path.GetFileName(fsEvent.ResourcePath),
                    CreatedOn = DateTime.UtcNow,
                    CreatedById = matchingWatchDirectory.CreatedById,
                    Size = info.Length,
                    CorrelationId = fsEvent.CorrelationId,
                    SyncStatus = WatchFolderSyncStatus.Pending
                }).Entity;


                // Update file and size counts on the directory
                await _sender.Send(new UpdateDirectoryCountsCommand(
                        matchingWatchDirectory.Id,
                        info.Length,
                        1,
                        0
                    ), cancellationToken);

                await _sender.Send(new RecordAuditEntryCommand(
                        "File queued for upload.",
                        fsEvent.WatchFolderId,
                        Category: WatchAuditEventCategory.Planning,
                        ResourcePath: watchFile.Path
                    ), cancellationToken);
            }

            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Processed;
            return;
        }
        else if (fsEvent.Kind == LocalFsEventType.Created && exists)
        {
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;
            await _sender.Send(new RecordAuditEntryCommand(
                    "Skipped - already tracked.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath
                ), cancellationToken);
            return;
        }
        else if (fsEvent.Kind == LocalFsEventType.Deleted)
        {
            // Delete, Rename and Move set ProcessStatus inside their handlers. Every branch of
            // those handlers sets a status before returning.
            await HandleDeleteEventAsync(fsEvent, matchingWatchDirectory, cancellationToken);
        }
        else if (fsEvent.Kind == LocalFsEventType.Modified)
        {
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;

            await _sender.Send(new RecordAuditEntryCommand(
                    "Skipped - modify events are not yet supported.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath
                ), cancellationToken);
        }
        else if (fsEvent.Kind == LocalFsEventType.Renamed)
        {
            await HandleRenameEventAsync(fsEvent, matchingWatchDirectory, cancellationToken);
        }
        else if (fsEvent.Kind == LocalFsEventType.Moved)
        {
            await HandleMoveEventAsync(fsEvent, matchingWatchDirectory, cancellationToken);
        }
        else
        {
            _logger.LogWarning("Unknown local file system event kind {EventKind} for event with ID {EventId}", fsEvent.Kind, fsEvent.Id);
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;
            await _sender.Send(new RecordAuditEntryCommand(
                    $"Skipped - unknown event type '{fsEvent.Kind:G}'.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath,
                    PreviousResourcePath: fsEvent.PreviousResourcePath
                ), cancellationToken);
        }
    }

    private async Task HandleRenameEventAsync(LocalFsEvent fsEvent, WatchDirectory parentDirectory, CancellationToken cancellationToken)
    {
        if (fsEvent.IsDirectory)
        {
            // The directory is looked up by its previous path anywhere in the watch folder, not
            // under the resolved parent.
            var existingWatchDirectory = await _dbContext.WatchDirectories
                .FirstOrDefaultAsync(wd => wd.Path == fsEvent.PreviousResourcePath && wd.WatchFolderId == parentDirectory.WatchFolderId, cancellationToken);

            if (existingWatchDirectory == null)
            {
                // Do we want to retry the event and create the watch directory in case the Create event for watch direcotry was missed? Hopefully on the next process run the Create event
                // will have been processed and the directory will be found, so we can process the rename event. But if the Create event is never processed, we will keep retrying this rename event until
                // it either expires or we find a matching watch directory (which is unlikely since the previous path doesn't exist anymore).
                // Alternatively, we could check if a watch directory exists matching the new path and update that if it exists... but that is even more confusing since there would be a new directory but no events for it...
                fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;

                await _sender.Send(new RecordAuditEntryCommand(
                        "Skipped rename handling - no matching watch directory found for previous path.",
                        fsEvent.WatchFolderId,
                        Category: WatchAuditEventCategory.Materialization,
                        ResourcePath: fsEvent.ResourcePath,
                        PreviousResourcePath: fsEvent.PreviousResourcePath
                    ), cancellationToken);
                return;
            }

            // Paths of files and subdirectories beneath it are rewritten as in a folder move.
            existingWatchDirectory.Path = fsEvent.ResourcePath;
            existingWatchDirectory.Name = Path.GetFileName(fsEvent.ResourcePath);
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Processed;
            await UpdateSubTreePathsRecursiveAsync(existingWatchDirectory, fsEvent.ResourcePath, cancellationToken);

            await _sender.Send(new RecordAuditEntryCommand(
                    $"Folder renamed: \"{fsEvent.PreviousResourcePath}\" -> \"{fsEvent.ResourcePath}\".",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: existingWatchDirectory.Path,
                    PreviousResourcePath: fsEvent.PreviousResourcePath
                ), cancellationToken);
        }
        else
        {
            // Unlike the directory case, the file must sit directly under the resolved parent. A
            // rename keeps the same parent folder, so the resolved parent of the new path matches.
            var existingWatchFile = await _dbContext.WatchFiles
            .FirstOrDefaultAsync(wf => wf.Path == fsEvent.PreviousResourcePath && wf.WatchDirectoryId == parentDirectory.Id, cancellationToken);

            if (existingWatchFile == null)
            {
                // A file renamed before its Create event could read it (or whose Create was missed)
                // is not tracked; its directory is rescanned, which tracks it under its new name.
                parentDirectory.NeedsRescan = true;
                fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;

                await _sender.Send(new RecordAuditEntryCommand(
                        "Skipped rename handling - no matching watch file found for previous path.",
                        fsEvent.WatchFolderId,
                        Category: WatchAuditEventCategory.Materialization,
                        ResourcePath: fsEvent.ResourcePath,
                        PreviousResourcePath: fsEvent.PreviousResourcePath
                    ), cancellationToken);
                return;
            }

            existingWatchFile.Name = Path.GetFileName(fsEvent.ResourcePath);
            existingWatchFile.Path = fsEvent.ResourcePath;
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Processed;

            await _sender.Send(new RecordAuditEntryCommand(
                    $"File renamed: \"{fsEvent.PreviousResourcePath}\" -> \"{fsEvent.ResourcePath}\".",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: existingWatchFile.Path,
                    PreviousResourcePath: fsEvent.PreviousResourcePath
                ), cancellationToken);
        }
    }

    private Task HandleDeleteEventAsync(LocalFsEvent fsEvent, WatchDirectory parentDirectory, CancellationToken cancellationToken)
    {
        return HandleDeleteByPathAsync(fsEvent.ResourcePath, fsEvent, parentDirectory, cancellationToken);
    }

    /// <summary>
    /// Attempt to find and remove the watch directory or file that was deleted. This is a fuzzy process since we only have the path
    /// and are not guaranteed to have the right parent directory.We can try to find by path and watch folder, but that could give us the wrong directory if the path is the same in multiple watch folders (unlikely but possible).
    /// Or we can try to find by path and parent directory, but that could give us the wrong directory if the parent directory is wrong (also possible if the watch directory is nested deeply).
    /// </summary>
    /// <param name="pathToDelete"></param>
    /// <param name="fsEvent"></param>
    /// <param name="parentDirectory"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task HandleDeleteByPathAsync(string pathToDelete, LocalFsEvent fsEvent, WatchDirectory parentDirectory, CancellationToken cancellationToken)
    {
        // Directories are checked before files. A directory match is removed without checking
        // files, and its totals are taken off its ancestors.
        var existingWatchDirectory = await _dbContext.WatchDirectories
            .FirstOrDefaultAsync(wd => wd.Path == pathToDelete && wd.WatchFolderId == parentDirectory.WatchFolderId, cancellationToken);

        if (existingWatchDirectory != null)
        {
            _dbContext.WatchDirectories.Remove(existingWatchDirectory);
            if (existingWatchDirectory.ParentWatchDirectoryId is long parentId)
                await UpdateDirectoryCountsAsync(parentId, existingWatchDirectory, -1, cancellationToken);
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Processed;

            await _sender.Send(new RecordAuditEntryCommand(
                    "Folder deleted.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath
                ), cancellationToken);
            return;
        }

        // The file must be under the given parent. When called for a move out of the watch folder,
        // that parent was resolved from the previous path.
        var existingWatchFile = await _dbContext.WatchFiles
                .FirstOrDefaultAsync(wf => wf.Path == pathToDelete && wf.WatchDirectoryId == parentDirectory.Id, cancellationToken);

        if (existingWatchFile != null)
        {
            _dbContext.WatchFiles.Remove(existingWatchFile);
            await UpdateDirectoryCountsAsync(existingWatchFile.WatchDirectoryId, existingWatchFile, -1, cancellationToken);
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Processed;

            await _sender.Send(new RecordAuditEntryCommand(
                    "File deleted.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath
                ), cancellationToken);
            return;
        }

        fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;
        await _sender.Send(new RecordAuditEntryCommand(
                    "Skipped delete handling - no matching file or directory found for this path.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath
                ), cancellationToken);
    }


    private async Task HandleMoveEventAsync(LocalFsEvent fsEvent, WatchDirectory parentDirectory, CancellationToken cancellationToken)
    {
        // If the Path is not in the same watch folder we should treat this as a delete of the previous path
        if (fsEvent.ResourcePath.StartsWith(parentDirectory.WatchFolder.RootDirectory.Path + Path.DirectorySeparatorChar) == false)
        {
            await _sender.Send(new RecordAuditEntryCommand(
                    "Move event treated as delete - target path is outside of watch folder.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath,
                    PreviousResourcePath: fsEvent.PreviousResourcePath
                ), cancellationToken);

            // Reaching here means the new path failed the prefix test, and the caller only
            // resolves a parent for such paths through PreviousResourcePath when it is non-null.
            await HandleDeleteByPathAsync(fsEvent.PreviousResourcePath!, fsEvent, parentDirectory, cancellationToken);
            return;
        }

        if (fsEvent.IsDirectory)
        {
            await HandleFolderMoveAsync(fsEvent, parentDirectory, cancellationToken);
        }
        else
        {
            await HandleFileMoveAsync(fsEvent, parentDirectory, cancellationToken);
        }
    }

    private async Task HandleFolderMoveAsync(LocalFsEvent fsEvent, WatchDirectory parentDirectory, CancellationToken cancellationToken)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The directory is matched by previous path in the whole watch folder, so a moved
        // directory is found whatever its old parent was.
        var existingWatchDirectory = await _dbContext.WatchDirectories
            .FirstOrDefaultAsync(wd => wd.Path == fsEvent.PreviousResourcePath && wd.WatchFolderId == parentDirectory.WatchFolderId, cancellationToken);

        if (existingWatchDirectory == null)
        {
            // Do we want to retry the event and create the watch directory in case the Create event for watch directory was missed? Hopefully on the next process run the Create event
            // will have been processed and the directory will be found, so we can process the move event. But if the Create event is never processed, we will keep retrying this move event until
            // it either expires or we find a matching watch directory (which is unlikely since the previous path doesn't exist anymore).
            // Alternatively, we could check if a watch directory exists matching the new path and update that if it exists... but that is even more confusing since there would be a new directory but no events for it...
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;

            await _sender.Send(new RecordAuditEntryCommand(
                    "Skipped move handling - no matching watch directory found for previous path.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath,
                    PreviousResourcePath: fsEvent.PreviousResourcePath
                ), cancellationToken);
            return;
        }


        if (existingWatchDirectory.ParentWatchDirectoryId is long oldParentId)
            await UpdateDirectoryCountsAsync(oldParentId, existingWatchDirectory, -1, cancellationToken);
        await UpdateDirectoryCountsAsync(parentDirectory.Id, existingWatchDirectory, 1, cancellationToken);
        existingWatchDirectory.Path = fsEvent.ResourcePath;
        existingWatchDirectory.Name = Path.GetFileName(fsEvent.ResourcePath);
        existingWatchDirectory.ParentWatchDirectoryId = parentDirectory.Id;
        existingWatchDirectory.ParentWatchDirectory = parentDirectory;
        fsEvent.ProcessStatus = LocalFsEventProcessStatus.Processed;


        // This save runs before the subtree rewrite because BulkUpdateEntitiesAsync writes
        // straight to the database, outside the change tracker. If a later step throws, this save
        // has already committed the moved directory.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await UpdateSubTreePathsRecursiveAsync(existingWatchDirectory, fsEvent.ResourcePath, cancellationToken);

        stopwatch.Stop();

        await _sender.Send(new RecordAuditEntryCommand(
                $"Folder moved to new location within watch folder. Duration: {stopwatch.Elapsed.TotalSeconds:F2} seconds.",
                fsEvent.WatchFolderId,
                Category: WatchAuditEventCategory.Materialization,
                ResourcePath: existingWatchDirectory.Path,
                PreviousResourcePath: fsEvent.PreviousResourcePath
            ), cancellationToken);
    }

    private async Task HandleFileMoveAsync(LocalFsEvent fsEvent, WatchDirectory parentDirectory, CancellationToken cancellationToken)
    {
        // The file is matched across the whole watch folder through its directory, not only under
        // the new parent.
        var existingWatchFile = await _dbContext.WatchFiles
            .FirstOrDefaultAsync(wf => wf.Path == fsEvent.PreviousResourcePath && wf.WatchDirectory.WatchFolderId == fsEvent.WatchFolderId, cancellationToken);

        if (existingWatchFile == null)
        {
            fsEvent.ProcessStatus = LocalFsEventProcessStatus.Skipped;

            await _sender.Send(new RecordAuditEntryCommand(
                    "Skipped move handling - no matching watch file found for previous path.",
                    fsEvent.WatchFolderId,
                    Category: WatchAuditEventCategory.Materialization,
                    ResourcePath: fsEvent.ResourcePath,
                    PreviousResourcePath: fsEvent.PreviousResourcePath
                ), cancellationToken);
            return;
        }

        await UpdateDirectoryCountsAsync(existingWatchFile.WatchDirectoryId, existingWatchFile, -1, cancellationToken);
        await UpdateDirectoryCountsAsync(parentDirectory.Id, existingWatchFile, 1, cancellationToken);
        existingWatchFile.Name = Path.GetFileName(fsEvent.ResourcePath);
        existingWatchFile.Path = fsEvent.ResourcePath;
        // Both the foreign key and the navigation are set so the tracked graph and the key agree
        // before saving. Directory file and size counts move with the file.
        existingWatchFile.WatchDirectoryId = parentDirectory.Id;
        existingWatchFile.WatchDirectory = parentDirectory;
        fsEvent.ProcessStatus = LocalFsEventProcessStatus.Processed;

        await _sender.Send(new RecordAuditEntryCommand(
                "File moved to new location within watch folder.",
                fsEvent.WatchFolderId,
                Category: WatchAuditEventCategory.Materialization,
                ResourcePath: existingWatchFile.Path,
                PreviousResourcePath: fsEvent.PreviousResourcePath
            ), cancellationToken);
    }

    /// <summary>
    /// Adds (sign 1) or takes off (sign -1) a file's size and counts on a directory and its
    /// ancestors, as a create adds them.
    /// </summary>
    private Task UpdateDirectoryCountsAsync(long watchDirectoryId, WatchFile file, int sign, CancellationToken cancellationToken) =>
        _sender.Send(new UpdateDirectoryCountsCommand(watchDirectoryId, sign * file.Size, sign, 0,
            file.SyncStatus == WatchFolderSyncStatus.Completed ? sign : 0, file.SyncStatus == WatchFolderSyncStatus.Failed ? sign : 0), cancellationToken);

    /// <summary>
    /// The same for a directory, whose totals already hold everything beneath it. They are read
    /// afresh, as count updates go straight to the database past the tracked rows.
    /// </summary>
    private async Task UpdateDirectoryCountsAsync(long watchDirectoryId, WatchDirectory directory, int sign, CancellationToken cancellationToken)
    {
        var totals = await _dbContext.WatchDirectories.AsNoTracking().SingleAsync(wd => wd.Id == directory.Id, cancellationToken);
        await _sender.Send(new UpdateDirectoryCountsCommand(watchDirectoryId, sign * totals.Size, sign * totals.FileCount, sign * (totals.FolderCount + 1),
            sign * totals.CompletedCount, sign * totals.FailedCount), cancellationToken);
    }

    private async Task UpdateSubTreePathsRecursiveAsync(WatchDirectory watchDirectory, string newPath, CancellationToken cancellationToken)
    {
        // This also sets the root directory of the move again, which its caller already did. For
        // subdirectories it is the only assignment, and their tracked changes are saved by the
        // caller's later SaveChangesAsync.
        watchDirectory.Path = newPath;
        const int pageSize = 500;

        // Skip/Take paging stays stable because only Path is updated and the ordering key Id never
        // changes. With a page size of 500, page 2 skips 1000 rows.
        async Task<List<WatchFile>> GetFilesPage(int pageNumber) =>
            await _dbContext.WatchFiles
                .AsNoTracking()
                .Where(wf => wf.WatchDirectoryId == watchDirectory.Id)
                .OrderBy(wf => wf.Id)
                .Skip(pageNumber * pageSize)
                .Take(pageSize)
                .ToListAsync(cancellationToken);

        var pageNum = 0;
        var files = await GetFilesPage(pageNum);

        while (files.Count > 0)
        {
            // New file paths are rebuilt from the new directory path and the stored Name, so a
            // Name that does not match the path on disk carries through.
            foreach (var file in files) file.Path = Path.Combine(newPath, file.Name);

            await _dbContext.BulkUpdateEntitiesAsync(
                files,
                new BulkConfig { PropertiesToInclude = ["Path"] },
                cancellationToken: cancellationToken);

            // The loop ends on the first empty page, so a directory with exactly 500 files takes
            // one extra query.
            files = await GetFilesPage(++pageNum);
        }

        // These subdirectories are tracked, unlike the files, so their Path changes are written by
        // SaveChangesAsync rather than by the bulk update.
        var subDirectories = await _dbContext.WatchDirectories
            .Where(wd => wd.ParentWatchDirectoryId == watchDirectory.Id)
            .ToListAsync(cancellationToken);

        foreach (var subDirectory in subDirectories)
        {
            var subNewPath = Path.Combine(newPath, subDirectory.Name);
            // Recursion depth follows the folder depth and has no guard. Each level runs its own
            // file paging queries.
            await UpdateSubTreePathsRecursiveAsync(subDirectory, subNewPath, cancellationToken);
        }
    }

    private async Task<bool> ItemExistsAsync(LocalFsEvent fsEvent, WatchDirectory matchingWatchDirectory, CancellationToken cancellationToken)
    {
        var realPath = fsEvent.ResourcePath;

        var existing = await _dbContext.WatchFiles.AnyAsync(wf => wf.Path == realPath && wf.WatchDirectoryId == matchingWatchDirectory.Id, cancellationToken);
        existing = existing || await _dbContext.WatchDirectories.AnyAsync(wd => wd.Path == realPath && wd.WatchFolderId == matchingWatchDirectory.WatchFolderId, cancellationToken);
        return existing;
    }

    private async Task<WatchDirectory?> FindOrCreateParentDirectoryAsync(string? directoryPath, WatchFolder watchFolder, CancellationToken cancellationToken, int depth = 0)
    { // Add a depth guard to prevent infinite recursion in weird cases
        // This guard stops runaway recursion when GetDirectoryName never reaches the root path,
        // for example for a path outside the root. A null path compares unequal to the root and
        // recurses until this limit, giving null.
        if (depth > 50)
        {
            _logger.LogError("Exceeded maximum directory depth while trying to find or create parent directory for path {Path} in watch folder with ID {WatchFolderId}", directoryPath, watchFolder.Id);
            return null;
        }

        // We know the root directory is associated with the watch folder, so we can return it directly
        if (directoryPath == watchFolder.RootDirectory.Path)
        {
            return watchFolder.RootDirectory;
        }

        // Case 1: The directory already exists in the database
        var watchDirectory = await _dbContext.WatchDirectories.FirstOrDefaultAsync(wd => wd.Path == directoryPath && wd.WatchFolderId == watchFolder.Id, cancellationToken);

        if (watchDirectory != null)
        {
            return watchDirectory;
        }

        // Case 2: The directory does not exist, so we need to find or create its parent first, and then create the child directory

        // Recurse up the directory tree until we find an existing parent directory in the dbContext
        var parentDirectory = await FindOrCreateParentDirectoryAsync(Path.GetDirectoryName(directoryPath), watchFolder, cancellationToken, depth + 1);


        if (parentDirectory == null)
        {
            _logger.LogError("Failed to find or create parent directory for path {Path} in watch folder with ID {WatchFolderId}", directoryPath, watchFolder.Id);
            return null;
        }

        // Create the new directory and associate it with the parent that we found (either in the dbContext or just created in a previous recursion step)
        var newDir = _dbContext.WatchDirectories.Add(new WatchDirectory
        {
            Path = directoryPath,
            WatchFolderId = watchFolder.Id,
            CreatedById = parentDirectory.CreatedById,
            FileCount = 0,
            FolderCount = 0,
            Name = Path.GetFileName(directoryPath),
            Size = 0,
            SyncStatus = WatchFolderSyncStatus.Pending,
            ParentWatchDirectoryId = parentDirectory.Id,
            ParentWatchDirectory = parentDirectory,
        }).Entity;

        // This saves immediately, outside the caller's per-event save. If the event later fails,
        // these directories remain, because the catch block only clears the tracker.
        await _dbContext.SaveChangesAsync(cancellationToken);

        return newDir;

    }

    /// <summary>
    /// Keeps only the latest event of each group, ordered by creation time.
    /// </summary>
    /// <param name="eventGroups"></param>
    /// <returns></returns>
    private List<LocalFsEvent> DeduplicateEvents<TKey>(List<IGrouping<TKey, LocalFsEvent>> eventGroups)
    {
        // Only the newest event in each group survives; older duplicates are neither processed nor
        // marked, so they stay Queued and can be picked up again by a later run. Events run in the
        // order they happened, so an item's Create comes before its Rename, and events after a
        // directory rename look up the paths it stored.
        return [.. eventGroups
            .Select(g => g.OrderByDescending(e => e.CreatedOn).First())
            .OrderBy(e => e.CreatedOn)
            ];
    }
}
