/*
 * Moves a watch directory under a new parent when a move-folder event arrives. The handler builds
 * the destination from the target path and the folder's name, and asks the collision helper for
 * the final path. It moves the directory on disk first, then repoints the folder's parent and
 * path. WatchDirectoryPathHelper then updates the descendant records, and a single save stores
 * every change.
 */
using Application.Common.Interfaces;
using Application.WatchFolders.Helpers;
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

public class ProcessMoveFolderCiEventsCommandHandler(
    IApplicationDbContext dbContext,
    IFileCollisionHelper collisionHelper,
    ILogger<ProcessMoveFolderCiEventsCommandHandler> logger)
    : IRequestHandler<ProcessMoveFolderCiEventsCommand>
{
    public async Task Handle(ProcessMoveFolderCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing move folder event {WatchDirectoryId}",
            request.MoveFolderEvent.WatchDirectoryId);

        var folder = await dbContext.WatchDirectories.Include(folder => folder.ParentWatchDirectory)
            .FirstOrDefaultAsync(folder => folder.Id == request.MoveFolderEvent.WatchDirectoryId, cancellationToken);

        if (folder is null)
        {
            logger.LogWarning("Folder {WatchDirectoryId} not found", request.MoveFolderEvent.WatchDirectoryId);
            return;
        }

        var targetWatchDirectory = request.MoveFolderEvent.TargetWatchDirectory;
        var newPath = Path.Combine(targetWatchDirectory.Path, folder.Name);
        newPath = await collisionHelper.GetUniqueFilePathAsync(newPath, cancellationToken);

        var oldPath = folder.Path;

        if (Directory.Exists(oldPath)) Directory.Move(oldPath, newPath);
        folder.ParentWatchDirectoryId = targetWatchDirectory.Id;
        folder.Path = newPath;
        // oldPath is passed here because folder.Path already holds the new path by this point.
        await WatchDirectoryPathHelper.MoveDescendantPathsAsync(dbContext, folder, oldPath, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
