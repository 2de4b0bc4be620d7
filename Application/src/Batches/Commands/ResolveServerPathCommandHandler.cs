/*
 * Builds a readable path for a CI space and optional folder by fetching the space, the folder's
 * ancestors and the folder itself, then walking from the space down through them. With no folder
 * id only the space name comes back; otherwise the names are joined with the platform directory
 * separator, and the space's root folder is left out.
 */
using CiApi;
using CiApi.Models;
using MediatR;

namespace Application.Batches.Commands;

public class ResolveServerPathCommandHandler(ICiApiClient ciApi) : IRequestHandler<ResolveServerPathCommand, string>
{
    // ReSharper disable once ArrangeTypeMemberModifiers
    private ICiApiClient _ciApi = ciApi;

    private sealed record ServerPathItem
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
    }

    public async Task<string> Handle(ResolveServerPathCommand request, CancellationToken cancellationToken)
    {
        LinkedList<ServerPathItem> folderPath = [];
        
        var space = await _ciApi.GetSpaceAsync(request.CiSpaceId, request.IsCatalog, cancellationToken);

        if (string.IsNullOrWhiteSpace(request.CiFolderId))
            return space.Name;
        
        folderPath.AddFirst(new ServerPathItem { Id = space.Id, Name = space.Name });

        var parents = await _ciApi.GetFolderParentsAsync(
            new GetFolderParentsRequest { FolderId = request.CiFolderId },
            cancellationToken);
        
        // Keyed by parent id, so each lookup steps one level down; duplicate parent ids make
        // ToDictionary throw.
        Dictionary<string, FolderContentItem> folderDictionary = parents.Items.ToDictionary(
            f => f.GetParentId()!,
            f => f
        );
        var sourceFolder = await _ciApi.GetFolderAsync(request.CiFolderId, cancellationToken);
        folderDictionary[sourceFolder.GetParentId()!] = sourceFolder;

        // Throws unless some item's parent is the space. Example: space S, root R, folders A and B
        // give S, R, A, B, then "S/A/B".
        var current = folderDictionary[space.Id];
        while (current is not null)
        {
            folderPath.AddLast(new ServerPathItem { Id = current.Id, Name = current.Name });
            // TryGetValue sets current to null when nothing has this parent, ending the walk at
            // the deepest folder.
            folderDictionary.TryGetValue(current.Id, out current);
        }

        return string.Join(Path.DirectorySeparatorChar, folderPath
            .Where(f => f.Id != space.RootFolderId)
            .Select(f => f.Name)
        );
    }
}
