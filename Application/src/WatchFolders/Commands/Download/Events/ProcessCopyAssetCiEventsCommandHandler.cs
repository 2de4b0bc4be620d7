/*
 * Handles a copy-asset event by loading the source watch file with its directory and asking the
 * collision helper for a destination path in the event's target watch directory. It then saves a
 * new completed WatchFile row that keeps the source's CI asset, creator, creation time and size,
 * and only afterwards copies the file on disk.
 */
using Application.Common.Interfaces;
using Application.WatchFolders.Helpers;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

public class ProcessCopyAssetCiEventsCommandHandler(IApplicationDbContext dbContext, IFileCollisionHelper collisionHelper, ILogger<ProcessCopyAssetCiEventsCommandHandler> logger)
    : IRequestHandler<ProcessCopyAssetCiEventsCommand>
{
    public async Task Handle(ProcessCopyAssetCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing copy asset event {CiAssetId}", request.CopyAssetEvent.WatchFileId);

        var asset = await dbContext.WatchFiles.Include(asset => asset.WatchDirectory)
            .FirstOrDefaultAsync(asset => asset.Id == request.CopyAssetEvent.WatchFileId, cancellationToken);
        // An unknown source id ends the handler with a warning, before any row or file is written.
        if (asset == null)
        {
            logger.LogWarning("Asset {WatchFileId} not found", request.CopyAssetEvent.WatchFileId);
            return;
        }
        
        var destWatchDirectory = request.CopyAssetEvent.TargetWatchDirectory;
        // The name is taken from the event's own WatchFile, not from the loaded asset.
        var assetFileName = request.CopyAssetEvent.WatchFile.Name;
        var destinationPath = await collisionHelper.GetUniqueFilePathAsync(Path.Combine(destWatchDirectory.Path, assetFileName), cancellationToken);
        // The name is re-read from the returned path, so the stored Name matches the path actually
        // used.
        assetFileName = Path.GetFileName(destinationPath);
        
        var sourceFilePath = asset.Path;
        var destinationFilePath = destinationPath;
        var destAsset = new WatchFile
        {
            Name = assetFileName,
            WatchDirectoryId = destWatchDirectory.Id,
            Path = destinationFilePath,
            CreatedOn = asset.CreatedOn,
            CreatedById = asset.CreatedById,
            CiAssetId = asset.CiAssetId,
            CiFolderId = destWatchDirectory.CiFolderId,
            SyncStatus = WatchFolderSyncStatus.Completed,
            CorrelationId = Guid.NewGuid().ToString(),
            Size = asset.Size
        };
        dbContext.WatchFiles.Add(destAsset);
        // The row is saved before the disk copy, so it remains even when the source file is
        // missing.
        await dbContext.SaveChangesAsync(cancellationToken);
        
        if(File.Exists(sourceFilePath))
        {
            
            File.Copy(sourceFilePath, destinationFilePath);
        }
    }
}
