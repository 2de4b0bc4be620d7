/*
 * Disables a watch folder while keeping its row. It loads the folder by id or throws
 * NotFoundException, cancels its batches, stops watching its path, sets its status to Disabled and
 * saves. Then it records an audit entry through another request. The audit entry is sent only
 * after the save completes, so a failed save leaves no audit record.
 */
using Application.Batches.Commands;
using Application.Common.Interfaces;
using Application.WatchFolders.Services;
using Ardalis.GuardClauses;
using MediatR;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Application.WatchFolders.Commands;

public record DisableWatchFolderCommand(long WatchFolderId) : IRequest;

public class DisableWatchFolderCommandHandler : IRequestHandler<DisableWatchFolderCommand>
{
    private readonly IApplicationDbContext dbContext;
    private readonly IFolderWatcher folderWatcher;
    private readonly ISender sender;
    private readonly ILogger<DisableWatchFolderCommandHandler> logger;

    public DisableWatchFolderCommandHandler(IApplicationDbContext dbContext, IFolderWatcher folderWatcher, 
        ISender sender, ILogger<DisableWatchFolderCommandHandler> logger)
    {
        this.dbContext = dbContext;
        this.folderWatcher = folderWatcher;
        this.sender = sender;
        this.logger = logger;
    }

    public async Task Handle(DisableWatchFolderCommand request, CancellationToken cancellationToken)
    {
        logger.LogInformation("Disabling watch folder {WatchFolderId}", request.WatchFolderId);

        var watchFolder = await dbContext.WatchFolders.FindAsync([request.WatchFolderId], cancellationToken);
        if (watchFolder == null)
            throw new NotFoundException(nameof(Domain.Entities.WatchFolder), nameof(request.WatchFolderId));

        await sender.Send(new CancelWatchFolderBatchesCommand { WatchFolderIds = [request.WatchFolderId] }, cancellationToken);

        folderWatcher.UnwatchFolder(watchFolder.Path);
        // Unlike deletion, only the status changes here, so the folder's row and settings remain
        // for later use.
        watchFolder.Status = Domain.Enums.WatchFolderStatus.Disabled;
        await dbContext.SaveChangesAsync(cancellationToken);
        await sender.Send(new RecordAuditEntryCommand($"Disabled watch folder {watchFolder.Id}.", watchFolder.Id, Domain.Enums.WatchAuditEventCategory.WatchFolderManagement, watchFolder.Path!), cancellationToken);

        logger.LogInformation("Disabled watch folder {WatchFolderId}", request.WatchFolderId);
    }

}
