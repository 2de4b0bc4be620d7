/*
 * Deletes a watch folder by id. It loads the folder and throws NotFoundException if it is missing,
 * then reads the CI folder id of its root directory. It cancels the folder's batches through
 * another request, stops watching its path, removes the row and saves. Last, it publishes
 * WatchFolderDeleted. The root id is read before the removal is saved, and the notification goes
 * out only after the save succeeds.
 */
using Application.Batches.Commands;
using Application.Common.Interfaces;
using Application.WatchFolders.Notifications;
using Application.WatchFolders.Services;
using Ardalis.GuardClauses;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Application.WatchFolders.Commands;

public record DeleteWatchFolderCommand(long WatchFolderId) : IRequest;

public class DeleteWatchFolderCommandHandler : IRequestHandler<DeleteWatchFolderCommand>
{
    private readonly IApplicationDbContext dbContext;
    private readonly IFolderWatcher folderWatcher;
    private readonly ISender sender;
    private readonly IPublisher publisher;
    private readonly ILogger<DeleteWatchFolderCommandHandler> logger;

    public DeleteWatchFolderCommandHandler(IApplicationDbContext dbContext, IFolderWatcher folderWatcher,
        ISender sender, IPublisher publisher, ILogger<DeleteWatchFolderCommandHandler> logger)
    {
        this.dbContext = dbContext;
        this.folderWatcher = folderWatcher;
        this.sender = sender;
        this.publisher = publisher;
        this.logger = logger;
    }

    public async Task Handle(DeleteWatchFolderCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Deleting watch folder {WatchFolderId}", request.WatchFolderId);

        // FindAsync takes the key values as an array and returns null when no row has that id,
        // which turns into NotFoundException.
        var watchFolder = await dbContext.WatchFolders.FindAsync([request.WatchFolderId], cancellationToken);
        if (watchFolder == null)
            throw new NotFoundException(nameof(Domain.Entities.WatchFolder), nameof(request.WatchFolderId));

        // A projection query fetches only the root directory's CI folder id rather than loading
        // the navigation onto the tracked entity; it must run before SaveChangesAsync, after which
        // the row is gone.
        string? rootDirCiFolderId = await dbContext.WatchFolders
            .Where(wf => wf.Id == request.WatchFolderId)
            .Select(wf => wf.RootDirectory.CiFolderId)
            .FirstOrDefaultAsync(cancellationToken);

        // If cancelling the batches throws, nothing after it runs, so the folder stays watched and
        // in the database.
        await sender.Send(new CancelWatchFolderBatchesCommand { WatchFolderIds = [request.WatchFolderId] }, cancellationToken);

        folderWatcher.UnwatchFolder(watchFolder.Path);
        dbContext.WatchFolders.Remove(watchFolder);
        await dbContext.SaveChangesAsync(cancellationToken);

        logger.LogInformation("Deleted watch folder {WatchFolderId}", request.WatchFolderId);

        // Id and Direction come from the in-memory entity, which still holds its values after the
        // row has been removed.
        await publisher.Publish(new WatchFolderDeleted
        {
            WatchFolderId = watchFolder.Id,
            RootDirectoryCiFolderId = rootDirCiFolderId,
            Direction = watchFolder.Direction
        }, cancellationToken);
    }
}
