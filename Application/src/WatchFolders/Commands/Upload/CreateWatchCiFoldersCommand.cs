/*
 * Creates missing CI folders for the current user's upload watch directories, parents before
 * children. Each pass queries for one directory that has no CI folder and whose parent already has
 * one, or that has no parent. It creates that folder through the CI API, saves the id and records
 * an audit entry. Re-querying after each save lets children qualify once their parent is stored.
 * The loop ends when no directory qualifies, and a failing CI call throws, leaving earlier folders
 * saved.
 */
using System.Threading.Tasks;
using Application.Common.Interfaces;
using Application.Helpers;
using Application.Users;
using CiApi;
using CiApi.Models;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands.Upload;

public record CreateWatchCiFoldersCommand : IRequest;

public class CreateWatchCiFoldersCommandHandler : IRequestHandler<CreateWatchCiFoldersCommand>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ICurrentUser _user;
    private readonly ICiApiClient _ciApi;
    private readonly ISender _sender;
    private readonly ILogger<CreateWatchCiFoldersCommandHandler> _logger;

    public CreateWatchCiFoldersCommandHandler(IApplicationDbContext dbContext, ICurrentUser user, ICiApiClient ciApi, ISender sender, ILogger<CreateWatchCiFoldersCommandHandler> logger)
    {
        _dbContext = dbContext;
        _user = user;
        _ciApi = ciApi;
        _sender = sender;
        _logger = logger;
    }

    public async Task Handle(CreateWatchCiFoldersCommand request, CancellationToken cancellationToken)
    {
        var folderToCreate = await _dbContext.WatchDirectories
            .Include(wd => wd.ParentWatchDirectory)
            .Include(wd => wd.WatchFolder)
                .ThenInclude(wf => wf.RootDirectory)
            .Where(wd => wd.CreatedById == _user.GetUserId()!.Value && wd.WatchFolder.Direction == WatchFolderDirection.UploadToCi && wd.CiFolderId == null && (wd.ParentWatchDirectory == null || wd.ParentWatchDirectory.CiFolderId != null))
            .FirstOrDefaultAsync(cancellationToken);

        while (folderToCreate is not null)
        {
            _logger.LogInformation("Creating CI folder for watch directory {WatchDirectoryId} at path {Path}", folderToCreate.Id, folderToCreate.Path);

            // Falls back from the parent's CI folder to the root directory's, then to the watch
            // folder's CiRootFolderId. For a root directory without a CI folder, RootDirectory is
            // itself and its id is null, so the CI root folder is used.
            var parentCiFolderId = folderToCreate.ParentWatchDirectory?.CiFolderId
                ?? folderToCreate.WatchFolder.RootDirectory.CiFolderId
                ?? folderToCreate.WatchFolder.CiRootFolderId;

            // The folder name is the last path segment passed through CiNameSanitizer.
            var newCiFolder = await _ciApi.CreateFolderAsync(new CreateFolderRequest
            {
                Name = CiNameSanitizer.SanitizeFolderName(Path.GetFileName(folderToCreate.Path)),
                ParentFolderId = parentCiFolderId,
                CiUserId = _user.User!.CiUserId,
                IsCatalog = false,
                SpaceId = folderToCreate.WatchFolder.CiSpaceId
            }, cancellationToken);

            folderToCreate.CiFolderId = newCiFolder.FolderId;
            // The next query filters in the database. Without this save it would select the same
            // directory again and create another CI folder for it.
            await _dbContext.SaveChangesAsync(cancellationToken);

            await _sender.Send(new RecordAuditEntryCommand(
                $"Created CI folder with ID {newCiFolder.FolderId} for watch directory with ID {folderToCreate.Id} at path {folderToCreate.Path}.",
                folderToCreate.WatchFolderId,
                WatchAuditEventCategory.Materialization,
                folderToCreate.Path,
                null,
                newCiFolder.FolderId
            ), cancellationToken);

            _logger.LogInformation("Created CI folder with ID {CiFolderId} for watch directory {WatchDirectoryId}", newCiFolder.FolderId, folderToCreate.Id);

            // Same filter as the first query. A child becomes eligible here once its parent's
            // CiFolderId was saved in an earlier pass.
            folderToCreate = await _dbContext.WatchDirectories
                .Include(wd => wd.ParentWatchDirectory)
                .Include(wd => wd.WatchFolder)
                    .ThenInclude(wf => wf.RootDirectory)
                .Where(wd => wd.CreatedById == _user.GetUserId()!.Value && wd.WatchFolder.Direction == WatchFolderDirection.UploadToCi && wd.CiFolderId == null && (wd.ParentWatchDirectory == null || wd.ParentWatchDirectory.CiFolderId != null))
            .FirstOrDefaultAsync(cancellationToken);
        }
    }
}
