/*
 * Turns a create-folder event into a new child watch directory. It ignores events whose CiFolderId
 * already has a directory and events whose target parent is missing. It builds the child path
 * under the parent, rejects paths that escape the parent, and then lets the collision helper make
 * the path unique. It adds the record, bumps the parent's counts through a sender command, saves,
 * creates the directory on disk and records an audit entry.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.WatchFolders.Helpers;
using Domain.Enums;

namespace Application.WatchFolders.Commands.Download.Events;

public class ProcessCreateFolderCiEventsCommandHandler
    (IApplicationDbContext dbContext, IFileCollisionHelper collisionHelper, ISender sender, IFileSystemService fileSystem, ILogger<ProcessCreateFolderCiEventsCommandHandler> logger) : IRequestHandler<ProcessCreateFolderCiEventsCommand>
{
    public async Task Handle(ProcessCreateFolderCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing create folder event {CiFolderId}", request.CreateFolderEvent.TargetWatchDirectoryId);

        // Check if a folder with this CiFolderId already exists
        var existingFolder = await dbContext.WatchDirectories
            .AsNoTracking()
            .FirstOrDefaultAsync(folder => folder.CiFolderId == request.CreateFolderEvent.CiFolderId, cancellationToken);

        // A repeated event finds the row it created earlier and stops here, so no second directory
        // is made.
        if (existingFolder != null)
        {
            logger.LogWarning("Folder {CiFolderId} already exists", request.CreateFolderEvent.CiFolderId);
            return;
        }

        // Get the parent folder
        var parentFolder = await dbContext.WatchDirectories
            .Include(folder => folder.ParentWatchDirectory)
            .FirstOrDefaultAsync(folder => folder.Id == request.CreateFolderEvent.TargetWatchDirectoryId, cancellationToken);

        if (parentFolder == null)
        {
            logger.LogWarning("Folder {FolderId} not found", request.CreateFolderEvent.TargetWatchDirectoryId);
            return;
        }

        // Calculate the new path for the folder
        var folderName = request.CreateFolderEvent.CiFolderName!;
        // If the event's name is rooted, Path.Combine returns that name unchanged, and the check
        // below then rejects it unless it still lies under the parent.
        var candidatePath = Path.Combine(parentFolder.Path, folderName);

        if (!IsWithinFolder(parentFolder.Path, candidatePath))
        {
            logger.LogWarning("Folder name {FolderName} does not resolve inside folder {FolderId}", folderName, parentFolder.Id);
            return;
        }

        // The returned path may differ from the candidate, so the stored Name is read back from it
        // rather than taken from the event.
        var targetPath = await collisionHelper.GetUniqueFilePathAsync(candidatePath, cancellationToken);

        var newFolder = new WatchDirectory
        {
            CiFolderId = request.CreateFolderEvent.CiFolderId,
            Name = Path.GetFileName(targetPath),
            Path = targetPath,
            ParentWatchDirectoryId = parentFolder.Id,
            CreatedById = parentFolder.CreatedById,
            SyncStatus = WatchFolderSyncStatus.Completed,
            FileCount = 0,
            FolderCount = 0,
            Size = 0,
            WatchFolderId = parentFolder.WatchFolderId
        };

        dbContext.WatchDirectories.Add(newFolder);

        // Update folder counts for parent folders
        await sender.Send(new UpdateDirectoryCountsCommand(parentFolder.Id, 0, 0, 1, 0, 0), cancellationToken);

        // The save happens before the disk is touched, so a failed save leaves no directory
        // behind.
        await dbContext.SaveChangesAsync(cancellationToken);

        if (!fileSystem.DirectoryExists(targetPath))
            fileSystem.CreateDirectory(targetPath);

        await sender.Send(
            new RecordAuditEntryCommand(
                $"Folder \"{newFolder.Name}\" created from CI event.",
                newFolder.WatchFolderId,
                WatchAuditEventCategory.Materialization,
                newFolder.Path,
                CiId: request.CreateFolderEvent.CiEventId),
            cancellationToken);
    }

    private static bool IsWithinFolder(string basePath, string candidatePath)
    {
        // Example: base "/data/a" with candidate "/data/a/../b" normalizes to "/data/b", which
        // lacks the "/data/a/" prefix and is rejected. A name of "." yields "/data/a", which the
        // length test rejects.
        var fullBase = Path.GetFullPath(basePath);
        var fullCandidate = Path.GetFullPath(candidatePath);
        // The trailing separator stops a sibling such as "/data/ab" from matching the base
        // "/data/a". The ordinal comparison is case-sensitive.
        var baseWithSeparator = Path.EndsInDirectorySeparator(fullBase) ? fullBase : fullBase + Path.DirectorySeparatorChar;

        return fullCandidate.Length > baseWithSeparator.Length
            && fullCandidate.StartsWith(baseWithSeparator, StringComparison.Ordinal);
    }
}
