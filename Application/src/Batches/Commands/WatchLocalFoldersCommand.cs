using Application.WatchFolders.Services;

namespace Application.Batches.Commands;

/// <summary>
/// Parameterless request, sent after watch folders are flagged for rescan.
/// </summary>
public record WatchLocalFoldersCommand : IRequest;

/// <summary>
/// Attaches a local watcher to each enabled upload watch folder of the current user.
/// </summary>
public class WatchLocalFoldersCommandHandler(
    IApplicationDbContext context,
    IFolderWatcher folderWatcher,
    ICurrentUser user) : IRequestHandler<WatchLocalFoldersCommand>
{
    public async Task Handle(WatchLocalFoldersCommand request, CancellationToken cancellationToken)
    {
        var watchFolders = await context.WatchFolders
            .Where(folder => folder.CreatedById == user.GetUserId())
            .Where(folder => folder.Status == WatchFolderStatus.Enabled && folder.Direction == WatchFolderDirection.UploadToCi)
            .Select(folder => new { folder.Id, folder.Path })
            .ToListAsync(cancellationToken);

        foreach (var folder in watchFolders)
        {
            folderWatcher.WatchFolder(folder.Path, folder.Id);
        }
    }
}
