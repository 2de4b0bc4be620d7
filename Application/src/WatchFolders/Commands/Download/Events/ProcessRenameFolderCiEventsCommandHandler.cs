/*
 * Applies a CI folder-rename event. It loads the watch directory with its parent and skips folders
 * that have no parent. It then joins the event's folder name onto the parent path and rejects
 * names that escape it. The collision helper supplies a free path, and the directory is renamed on
 * disk if it exists. Stored paths of descendant directories are rewritten, and a single save
 * persists the folder and its descendants together.
 */
using Application.Common.Interfaces;
using Application.WatchFolders.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

public class ProcessRenameFolderCiEventsCommandHandler(
    IApplicationDbContext dbContext,
    IFileCollisionHelper collisionHelper,
    ILogger<ProcessRenameFolderCiEventsCommandHandler> logger)
    : IRequestHandler<ProcessRenameFolderCiEventsCommand>
{
    public async Task Handle(ProcessRenameFolderCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing rename folder event {CiFolderId}", request.RenameFolderEvent.WatchDirectoryId);

        var folder = await dbContext.WatchDirectories
            .Include(folder => folder.ParentWatchDirectory)
            .FirstOrDefaultAsync(folder => folder.Id == request.RenameFolderEvent.WatchDirectoryId, cancellationToken);


        if (folder is null)
        {
            logger.LogWarning("Folder {WatchDirectoryId} not found", request.RenameFolderEvent.WatchDirectoryId);
            return;
        }
        //parent directory is always downloaded
        if(folder.ParentWatchDirectory == null)
        {
            logger.LogWarning("Folder {WatchDirectoryId} does not have a parent watch directory", request.RenameFolderEvent.WatchDirectoryId);
            return;
        }

        var folderName = request.RenameFolderEvent.CiFolderName;

        // A rooted name or one with ".." can replace or leave the parent path here, which the
        // following check rejects.
        var requestedPath = Path.Combine(folder.ParentWatchDirectory.Path, folderName);

        if (!IsInsideDirectory(folder.ParentWatchDirectory.Path, requestedPath))
        {
            logger.LogWarning("Folder name for {WatchDirectoryId} resolves outside its parent watch directory", request.RenameFolderEvent.WatchDirectoryId);
            return;
        }

        var ndirPath = await collisionHelper.GetUniqueFilePathAsync(requestedPath, cancellationToken);

        // The old path is captured before it is overwritten because MoveDescendantPathsAsync needs
        // it to rebase child paths.
        var oldDirPath = folder.Path;


        // Update folder
        folder.Name = Path.GetFileName(ndirPath);
        folder.Path = ndirPath;


        if (Directory.Exists(oldDirPath))
        {
            Directory.Move(oldDirPath, ndirPath);
        }

        // This runs after folder.Path holds the new path, with the old path passed separately. No
        // database change is written until the save below.
        await WatchDirectoryPathHelper.MoveDescendantPathsAsync(dbContext, folder, oldDirPath, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// This is the same containment test as in the asset handler. A trailing separator on the base
    /// prevents false prefix matches, and requiring greater length rejects the parent itself.
    /// </summary>
    private static bool IsInsideDirectory(string baseDir, string candidate)
    {
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        if (!basePath.EndsWith(Path.DirectorySeparatorChar))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        var fullPath = Path.GetFullPath(string.IsNullOrEmpty(candidate) ? "." : candidate);
        return fullPath.Length > basePath.Length && fullPath.StartsWith(basePath, StringComparison.Ordinal);
    }
}
