/*
 * Flags the current user's watch folders whose status and direction are zero for rescan and saves
 * the flags. It then sends two commands in order: first to attach folder watchers, then to resume
 * watch-folder batches.
 */
namespace Application.Batches.Commands;

public record InitializeWatchFoldersCommand : IRequest;

public class InitializeWatchFoldersCommandHandler(
    IApplicationDbContext context,
    ISender sender,
    ICurrentUser user
) : IRequestHandler<InitializeWatchFoldersCommand>
{
    public async Task Handle(InitializeWatchFoldersCommand request, CancellationToken cancellationToken)
    {
        var watchFolders = await context.WatchFolders
            .Where(folder => folder.Status == 0)
            .Where(wf => wf.Direction == 0 && wf.CreatedById == user.GetUserId())
            .ToListAsync(cancellationToken);

        foreach (var folder in watchFolders)
        {
            folder.NeedsRescan = true;
        }

        // Saving comes before the sends so the rescan flags are stored before the follow-up
        // commands run.
        await context.SaveChangesAsync(cancellationToken);

        await sender.Send(new WatchLocalFoldersCommand(), cancellationToken);

        await sender.Send(new ResumeWatchFolderBatchesCommand(), cancellationToken);
    }
}
