/*
 * Applies a CI rename event to one tracked file. It loads the watch file with its watch directory,
 * joins the event's asset name onto that directory and drops names that resolve outside it. It
 * then asks the collision helper for a free path and updates the entity's name and path. The file
 * on disk is moved if it exists, and the change is saved last, so a failing move throws before
 * anything is persisted.
 */
using Application.Common.Interfaces;
using Application.WatchFolders.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

public class ProcessRenameAssetCiEventsCommandHandler(
    IApplicationDbContext dbContext,
    IFileCollisionHelper collisionHelper,
    ILogger<ProcessRenameAssetCiEventsCommandHandler> logger)
    : IRequestHandler<ProcessRenameAssetCiEventsCommand>
{
    public async Task Handle(ProcessRenameAssetCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing rename asset event {CiAssetId}", request.RenameAssetEvent.CiAssetId);

        var asset = await dbContext.WatchFiles
            .Include(a => a.WatchDirectory)
            .FirstOrDefaultAsync(a => a.Id == request.RenameAssetEvent.WatchFileId, cancellationToken);


        if (asset is null)
        {
            logger.LogWarning("Asset {WatchFileId} not found", request.RenameAssetEvent.WatchFileId);
            return;
        }

        //ci asset name has the extension
        var folderName = request.RenameAssetEvent.CiAssetName;


        // Path.Combine returns the second argument alone when it is rooted, so an absolute name or
        // one containing ".." is caught by the check below.
        var requestedPath = Path.Combine(asset.WatchDirectory.Path, folderName);

        if (!IsInsideDirectory(asset.WatchDirectory.Path, requestedPath))
        {
            logger.LogWarning("Asset name for {WatchFileId} resolves outside its watch directory", request.RenameAssetEvent.WatchFileId);
            return;
        }

        var nfilePath = await collisionHelper.GetUniqueFilePathAsync(requestedPath, cancellationToken);

        var oldFilePath = asset.Path;


        // Update asset
        asset.Name = Path.GetFileName(nfilePath);
        asset.Path = nfilePath;

        // When the old file is absent, only the database record is renamed.
        if (File.Exists(oldFilePath))
        {
            File.Move(oldFilePath, nfilePath);
        }


        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Both paths are made absolute, and the base gets a trailing separator so "/w" does not match
    /// "/wx/a". The candidate must also be strictly longer, which rejects the base itself. For
    /// example, "/w/x.txt" passes, while "/w/../x" becomes "/x" and fails. The ordinal comparison
    /// is case-sensitive.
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
