/*
 * Each call handles at most one folder. It picks the oldest-created enabled upload folder whose
 * NeedsRescan flag is set, clears that flag and saves. It then sets NeedsRescan on the folder's
 * root directory, saves again and records a Discovery audit entry. Repeated calls drain flagged
 * folders in CreatedOn order. The two saves are separate, so a failure between them leaves the
 * folder's flag cleared while the root directory is not yet flagged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Common.Interfaces;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands;

public record ScanLocalWatchFoldersCommand : IRequest;

public class ScanLocalWatchFoldersCommandHandler : IRequestHandler<ScanLocalWatchFoldersCommand>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ISender _sender;
    private readonly ILogger<ScanLocalWatchFoldersCommandHandler> _logger;

    public ScanLocalWatchFoldersCommandHandler(
        IApplicationDbContext dbContext,
        ISender sender,
        ILogger<ScanLocalWatchFoldersCommandHandler> logger)
    {
        _dbContext = dbContext;
        _sender = sender;
        _logger = logger;
    }

    public async Task Handle(ScanLocalWatchFoldersCommand request, CancellationToken cancellationToken)
    {
        // Find one upload watch folder that is active and needs a rescan.
        var watchFolder = await GetNextWatchFolderToScanAsync(cancellationToken);

        if (watchFolder == null)
        {
            return;
        }

        _logger.LogInformation(
            "Queuing rescan of watch folder {WatchFolderId} at path {Path}",
            watchFolder.Id, watchFolder.Path);

        // Flip the database flag only.
        watchFolder.RootDirectory.NeedsRescan = true;
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _sender.Send(new RecordAuditEntryCommand(
            "Watch folder queued for rescan.",
            watchFolder.Id,
            WatchAuditEventCategory.Discovery,
            ResourcePath: watchFolder.Path), cancellationToken);
    }

    /// <summary>
    /// The flag is cleared and saved before the folder is returned, so the next call moves on.
    /// Example: if folders A and then B are both flagged, the first call returns A, the second B
    /// and the third null.
    /// </summary>
    private async Task<WatchFolder?> GetNextWatchFolderToScanAsync(CancellationToken cancellationToken)
    {
        var watchFolder = await _dbContext.WatchFolders
            .Include(wf => wf.RootDirectory)
            .Where(wf => wf.Direction == WatchFolderDirection.UploadToCi && wf.Status == WatchFolderStatus.Enabled)
            .Where(wf => wf.NeedsRescan)
            .OrderBy(wf => wf.CreatedOn)
            .FirstOrDefaultAsync(cancellationToken);

        if (watchFolder == null)
        {
            return null;
        }

        watchFolder.NeedsRescan = false;
        await _dbContext.SaveChangesAsync(cancellationToken);

        return watchFolder;
    }
}
