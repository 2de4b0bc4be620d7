/*
 * Handles the create command by building a WatchFolder and its root WatchDirectory from the
 * request, storing both, making sure the local directory exists, then recording an audit entry and
 * publishing a WatchFolderCreated notification. Both entities take the same path, name and current
 * user ID, and both start flagged for rescan. Saving happens in a fresh DI scope with three saves
 * in a row, because each entity holds the other's ID. The audit entry and notification come last,
 * so an exception in an earlier step skips them.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Application.WatchFolders.Notifications;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace Application.WatchFolders.Commands.Download;

public class CreateDownloadWatchFolderCommandHandler : IRequestHandler<CreateDownloadWatchFolderCommand, WatchFolder>
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICurrentUser _user;
    private readonly IFileSystemService _fileSystem;
    private readonly ISender _sender;
    private readonly IPublisher _publisher;
    private readonly ILogger<CreateDownloadWatchFolderCommandHandler> _logger;

    public CreateDownloadWatchFolderCommandHandler(
        IServiceScopeFactory scopeFactory,
        ICurrentUser user,
        IFileSystemService fileSystem,
        ISender sender,
        IPublisher publisher,
        ILogger<CreateDownloadWatchFolderCommandHandler> logger)
    {
        _scopeFactory = scopeFactory;
        _user = user;
        _fileSystem = fileSystem;
        _sender = sender;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task<WatchFolder> Handle(CreateDownloadWatchFolderCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Creating download watch folder for path {Path} and CI folder ID {CiFolderId}", request.Path, request.CiFolderId);
        if (string.IsNullOrWhiteSpace(request.Path))
            throw new ArgumentException("Path cannot be null or whitespace.", nameof(request.Path));

        // Name is the last path segment, so "/data/reports" gives "reports", while a path ending
        // in a separator gives an empty name.
        var watchFolder = new WatchFolder
        {
            Name = Path.GetFileName(request.Path),
            Path = request.Path,
            CreatedById = _user.GetUserId()!.Value,
            CiSpaceId = request.CiSpaceId,
            CiRootFolderId = request.CiFolderId,
            Direction = WatchFolderDirection.DownloadFromCi,
            Status = WatchFolderStatus.Enabled,
            NeedsRescan = true // Initial scan to sync with CI
        };

        var watchDir = new WatchDirectory
        {
            Name = Path.GetFileName(request.Path),
            Path = request.Path,
            CreatedById = _user.GetUserId()!.Value,
            Size = 0L,
            FileCount = 0L,
            FolderCount = 0L,
            CiFolderId = request.CiFolderId,
            SyncStatus = WatchFolderSyncStatus.Pending,
            NeedsRescan = true // Initial scan to sync with CI
        };

        // The new scope gives this handler its own context instance, which is disposed when the
        // method ends.
        await using var scope = _scopeFactory.CreateAsyncScope();
        await using var dbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        await dbContext.WatchFolders.AddAsync(watchFolder, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);

        // The folder's Id is read after the first save, so a key generated on insert is already
        // set before the directory row refers to it.
        watchDir.WatchFolderId = watchFolder.Id;
        await dbContext.WatchDirectories.AddAsync(watchDir, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);

        // A third save completes the two-way link, since the directory's Id is only read after the
        // second save.
        watchFolder.RootDirectoryId = watchDir.Id;
        await dbContext.SaveChangesAsync(cancellationToken);

        // The directory is created only after the rows are saved, so a failure here leaves the
        // stored records in place.
        if (!_fileSystem.DirectoryExists(request.Path))
        {
            _fileSystem.CreateDirectory(request.Path);
        }

        await _sender.Send(new RecordAuditEntryCommand($"Created download watch folder with ID {watchFolder.Id} for path {request.Path} and CI folder ID {request.CiFolderId}.", watchFolder.Id, WatchAuditEventCategory.Materialization, ResourcePath: request.Path), cancellationToken);

        await _publisher.Publish(new WatchFolderCreated
        {
            WatchFolderId = watchFolder.Id,
            RootDirectoryCiFolderId = watchDir.CiFolderId,
            Direction = watchFolder.Direction,
        }, cancellationToken);
        return watchFolder;
    }
}
