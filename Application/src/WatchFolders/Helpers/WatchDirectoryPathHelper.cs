using Application.Common.Interfaces;
using Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Helpers;

/// <summary>
/// Keeps the stored paths below a directory in step when the directory is renamed or moved.
/// </summary>
public static class WatchDirectoryPathHelper
{
    /// <summary>
    /// Every directory and file of the watch folder stored under the old path gets the directory's
    /// new path in place of it; the changes are tracked and saved by the caller.
    /// </summary>
    public static async Task MoveDescendantPathsAsync(IApplicationDbContext dbContext, WatchDirectory directory, string oldPath, CancellationToken cancellationToken)
    {
        var oldPrefix = oldPath + Path.DirectorySeparatorChar;

        foreach (var subDirectory in await dbContext.WatchDirectories
                     .Where(wd => wd.WatchFolderId == directory.WatchFolderId && wd.Path.StartsWith(oldPrefix))
                     .ToListAsync(cancellationToken))
            subDirectory.Path = directory.Path + subDirectory.Path[oldPath.Length..];

        foreach (var file in await dbContext.WatchFiles
                     .Where(wf => wf.WatchDirectory.WatchFolderId == directory.WatchFolderId && wf.Path.StartsWith(oldPrefix))
                     .ToListAsync(cancellationToken))
            file.Path = directory.Path + file.Path[oldPath.Length..];
    }
}
