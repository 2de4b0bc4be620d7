/*
 * Creates the current user's pending upload folders in the CI service, one at a time, with parents
 * before children. Each pass picks the oldest folder whose parent CI id is known but whose own id
 * isn't. It creates that folder remotely, saves the returned id and copies it onto the direct
 * children, which makes them eligible. It then publishes CiFolderCreated. The loop ends when no
 * folder qualifies.
 */
using Application.Common.Interfaces;
using Application.Events.Folders;
using Application.Users;
using CiApi;
using CiApi.Models;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Uploads.Commands;

public record CreateCiFoldersCommand : IRequest;

public class CreateCiFoldersCommandHandler : IRequestHandler<CreateCiFoldersCommand>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ICurrentUser _user;
    private readonly ICiApiClient _ciApi;
    private readonly IPublisher _publisher;
    private readonly ILogger<CreateCiFoldersCommandHandler> _logger;

    public CreateCiFoldersCommandHandler(
        IApplicationDbContext dbContext,
        ICurrentUser user,
        ICiApiClient ciApi,
        IPublisher publisher,
        ILogger<CreateCiFoldersCommandHandler> logger)
    {
        _dbContext = dbContext;
        _user = user;
        _ciApi = ciApi;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task Handle(CreateCiFoldersCommand request, CancellationToken cancellationToken)
    {
        // Each iteration handles a single folder. If the remote call throws, the exception ends
        // the loop, and folders saved earlier keep their ids.
        while (true)
        {
            var folderToCreate = await _dbContext.BatchItems.Include(i => i.Parent)
                .Include(i => i.Batch)
                .Where(i => i.CreatedById == _user.GetUserId()!.Value
                && i.Batch.TransferStatus == BatchTransferStatus.InProgress
                && i.Type == BatchItemType.Folder
                && i.Direction == TransferDirection.Upload
                && (i.ParentCiFolderId != null || (i.Parent != null && i.Parent.CiId != null))
                && i.CiId == null)
                .OrderBy(i => i.CreatedOn)
                .FirstOrDefaultAsync(cancellationToken);

            if (folderToCreate is null)
            {
                break;
            }

            _logger.LogInformation("Creating CI folder for batch item {BatchItemId} at path {Path}", folderToCreate.Id, folderToCreate.Path);

            // Prefers the id written by the bulk update below over the Parent navigation.
            var parentCiFolderId = folderToCreate.ParentCiFolderId ?? folderToCreate.Parent?.CiId;
            var newCiFolder = await _ciApi.CreateFolderAsync(new CreateFolderRequest
            {
                Name = folderToCreate.Name,
                ParentFolderId = parentCiFolderId,
                CiUserId = _user.User.CiUserId,
                IsCatalog = folderToCreate.IsFromCatalog,
                SpaceId = folderToCreate.CiSpaceId
            }, cancellationToken);

            folderToCreate.CiId = newCiFolder.FolderId;

            // Saving CiId before the later steps removes this folder from the query, so a later
            // failure won't create it twice.
            await _dbContext.SaveChangesAsync(cancellationToken);
            // Runs directly in the database without touching tracked entities. It sets
            // ParentCiFolderId on every direct child.
            await _dbContext.BatchItems.Where(i => i.ParentId == folderToCreate.Id).ExecuteUpdateAsync(update => update.SetProperty(i => i.ParentCiFolderId, newCiFolder.FolderId), cancellationToken);

            await _publisher.Publish(new CiFolderCreated
            {
                CiId = newCiFolder.FolderId,
                Name = newCiFolder.Name,
                ParentCiId = parentCiFolderId,
                SpaceId = folderToCreate.CiSpaceId
            }, cancellationToken);

            _logger.LogInformation("Created CI folder with ID {CiFolderId} for batch item {BatchItemId}", newCiFolder.FolderId, folderToCreate.Id);
        }
    }
}
