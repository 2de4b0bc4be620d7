/*
 * Registers a local directory for upload. It checks that the path exists, creates a CI folder
 * named after the directory under the requested CI folder, then stores a WatchFolder and its root
 * WatchDirectory through a fresh DbContext scope using three saves. After that it starts watching
 * the path, records an audit entry, and publishes WatchFolderCreated and CiFolderCreated. The CI
 * folder is created before anything is saved, so a failed CI call leaves no database rows.
 */
using Ardalis.GuardClauses;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Domain.Entities;
using Domain.Enums;
using Application.Common.Interfaces;
using Application.Services;
using Application.WatchFolders.Services;
using Application.Users;
using CiApi;
using CiApi.Models;
using MediatR;

namespace Application.WatchFolders.Commands.Upload;

public class CreateUploadWatchFolderCommand : IRequest<WatchFolder>
{
    /// <summary>
    /// Path to the local directory that will be tracked.
    /// </summary>
    public required string Path { get;  set; }

    /// <summary>
    /// Id of the Private Cloud (CI) space where the watched folder will be uploaded.
    /// </summary>
    public required string CiSpaceId { get; set; }

    /// <summary>
    /// Id of the Private Cloud (CI) folder where the watched folder will be uploaded.
    /// </summary>
    public required string CiFolderId { get; set; }
}

public class CreateUploadWatchFolderCommandHandler : IRequestHandler<CreateUploadWatchFolderCommand, WatchFolder>
{
    private readonly IFileSystemService _fileSystem;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICurrentUser _user;
    private readonly IFolderWatcher _folderWatcher;
    private readonly ISender _sender;
    private readonly IPublisher _publisher;
    private readonly ICiApiClient _ciApi;
    private readonly ILogger<CreateUploadWatchFolderCommandHandler> _logger;

    public CreateUploadWatchFolderCommandHandler(IFileSystemService fileSystem, IServiceScopeFactory scopeFactory, ICurrentUser user, IFolderWatcher folderWatcher, ISender sender, IPublisher publisher, ICiApiClient ciApi, ILogger<CreateUploadWatchFolderCommandHandler> logger)
    {
        _fileSystem = fileSystem;
        _scopeFactory = scopeFactory;
        _user = user;
        _folderWatcher = folderWatcher;
        _sender = sender;
        _publisher = publisher;
        _ciApi = ciApi;
        _logger = logger;
    }

    /// <summary>
    /// Rejects a blank path with ArgumentException and a missing directory with
    /// DirectoryNotFoundException before any CI or database work.
    /// </summary>
    public async Task<WatchFolder> Handle(CreateUploadWatchFolderCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Creating upload watch folder for path {Path} and CI folder ID {CiFolderId}", request.Path, request.CiFolderId);

        if (string.IsNullOrWhiteSpace(request.Path))
        {
            throw new ArgumentException("Path cannot be null or whitespace.", nameof(request.Path));
        }

        if (!_fileSystem.DirectoryExists(request.Path))
            throw new DirectoryNotFoundException($"Directory not found: {request.Path}");

        var watchFolder = await CreateWatchFolderAndRootDirectoryItemAsync(request, cancellationToken);

        _logger.LogInformation("Created watch folder with ID {WatchFolderId} for path {Path}", watchFolder.Id, request.Path);
        return watchFolder;
    }

    /// <summary>
    /// Both entities take their name from the last segment of the path and their creator from the
    /// current user id. That id must be present, because the null-forgiving .Value throws
    /// otherwise.
    /// </summary>
    private async Task<WatchFolder> CreateWatchFolderAndRootDirectoryItemAsync(CreateUploadWatchFolderCommand request, CancellationToken cancellationToken)
    {
        // local variables
        var rootCiFolderId = request.CiFolderId;
        var path = request.Path;

        // create Watch Folder entity
        var watchFolder = new WatchFolder
        {
            Name = Path.GetFileName(path),
            Path = path,

            CreatedById = _user.GetUserId()!.Value,

            // CI related
            CiSpaceId = request.CiSpaceId,
            CiRootFolderId = rootCiFolderId,

            // state
            Direction = WatchFolderDirection.UploadToCi,
            Status = WatchFolderStatus.Enabled
        };

        // create Watch Directory entity
        var watchDir = new WatchDirectory
        {
            Name = Path.GetFileName(path),
            Path = path,

            Size = 0,
            FileCount = 0,
            FolderCount = 0,
            SyncStatus = WatchFolderSyncStatus.Pending,
            CreatedById = _user.GetUserId()!.Value
        };

        // Create new CI folder

        var newCiFolder = await _ciApi.CreateFolderAsync(new CreateFolderRequest
        {
            Name = watchDir.Name,
            ParentFolderId = watchFolder.CiRootFolderId,
            CiUserId = _user.User!.CiUserId,
            IsCatalog = false,
            SpaceId = watchFolder.CiSpaceId
        }, cancellationToken);

        // The root directory is stored with its CI folder id already set. The CI-folder creation
        // loop selects only directories whose CiFolderId is null, so it never creates a second
        // folder for this root.
        watchDir.CiFolderId = newCiFolder.FolderId;

        // we're using a new scope to avoid the scoped DbContext instance and trigger the many 'SaveChanges... begin transaction' and more importantly 'previous operation not commited' while creating the records while saving them in the database.

        await using var scope = _scopeFactory.CreateAsyncScope();
        // The scope and its context are disposed when the method returns, after the last save.
        await using var dbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

        await dbContext.WatchFolders.AddAsync(watchFolder, cancellationToken);
        // This first save assigns watchFolder.Id, which the directory's foreign key below needs.
        await dbContext.SaveChangesAsync(cancellationToken);

        watchDir.WatchFolderId = watchFolder.Id;

        await dbContext.WatchDirectories.AddAsync(watchDir, cancellationToken);
        // This save assigns watchDir.Id, used as the folder's RootDirectoryId.
        await dbContext.SaveChangesAsync(cancellationToken);

        // The rescan flag is saved with the root, so the scan never picks up a folder without one.
        watchFolder.RootDirectoryId = watchDir.Id;
        watchFolder.NeedsRescan = true;
        // Both entities are still tracked by this context, so changing the properties and saving
        // again updates the existing folder row.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Watching starts only after the folder is persisted, keyed by its new Id.
        _folderWatcher.WatchFolder(watchFolder.Path, watchFolder.Id);


        await _sender.Send(new RecordAuditEntryCommand(
            $"Created upload watch folder with ID {watchFolder.Id} for path {watchFolder.Path} and CI folder ID {watchFolder.CiRootFolderId}.",
            watchFolder.Id,
            WatchAuditEventCategory.WatchFolderManagement,
            watchFolder.Path,
            null,
            null
        ), cancellationToken);

        // Carries the root directory's CI folder id, so handlers need not reload the directory.
        await _publisher.Publish(new Application.WatchFolders.Notifications.WatchFolderCreated
        {
            WatchFolderId = watchFolder.Id,
            RootDirectoryCiFolderId = watchDir.CiFolderId,
            Direction = watchFolder.Direction,
        }, cancellationToken);

        // The parent id comes from the CI API's response, not from the request.
        await _publisher.Publish(new Application.Events.Folders.CiFolderCreated
        {
            Name = watchDir.Name,
            CiId = newCiFolder.FolderId,
            ParentCiId = newCiFolder.ParentId,
            SpaceId = watchFolder.CiSpaceId
        }, cancellationToken);

        return watchFolder;
    }
}
