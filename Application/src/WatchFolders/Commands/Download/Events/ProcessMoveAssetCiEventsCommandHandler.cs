/*
 * Moves a watched file's record and its file on disk to another watch directory when a move-asset
 * event arrives. The handler finds the file by the event's id and builds the destination from the
 * target directory's path and the file's name. The collision helper then settles the final path,
 * and the handler updates the record, moves the file and saves.
 */
using Application.Common.Interfaces;
using Application.WatchFolders.Helpers;
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Download.Events;

public class ProcessMoveAssetCiEventsCommandHandler(
    IApplicationDbContext dbContext,
    IFileCollisionHelper collisionHelper,
    ILogger<ProcessMoveAssetCiEventsCommandHandler> logger)
    : IRequestHandler<ProcessMoveAssetCiEventsCommand>
{
    public async Task Handle(ProcessMoveAssetCiEventsCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Processing move asset event {CiAssetId}", request.MoveAssetEvent.CiAssetId);

        var asset = await dbContext.WatchFiles.Include(asset => asset.WatchDirectory)
            .FirstOrDefaultAsync(asset => asset.Id == request.MoveAssetEvent.WatchFileId, cancellationToken);

        if (asset is null)
        {
            logger.LogWarning("Asset {WatchFileId} not found", request.MoveAssetEvent.WatchFileId);
            // A file id that matches no record is logged as a warning and the handler returns
            // without throwing.
            return;
        }

        var targetWatchDirectory = request.MoveAssetEvent.TargetWatchDirectory;
        var newPath = Path.Combine(targetWatchDirectory.Path, asset.Name);
        newPath = await collisionHelper.GetUniqueFilePathAsync(newPath, cancellationToken);

        var oldPath = asset.Path;
        asset.WatchDirectoryId = targetWatchDirectory.Id;
        asset.Path = newPath;

        // If the old file is not on disk, only the record is moved. If File.Move throws,
        // SaveChangesAsync is never reached and the record changes are not saved.
        if (File.Exists(oldPath)) File.Move(oldPath, newPath);

        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
