/*
 * Turns a flat list of folder nodes into BatchItem folders hung under a given root, then walks the
 * tree from the root to assign local and server paths and create each local directory. A
 * dictionary keyed by node id links children to parents in a second pass, so nodes may arrive in
 * any order. A node whose parent id is blank or not in the list attaches to the root. Path
 * assignment builds on the root's own Path, so the root needs its Path set before the call.
 */
using Application.Services;
using Application.Users;
using CiApi.Models;
using Domain.Entities;
using Domain.Enums;

namespace Application.Downloads.Services;

public class FolderTreeBuilder
{
    private IFileSystemService api;

    public FolderTreeBuilder(IFileSystemService fileSystemService)
    {
        api = fileSystemService;
    }

    public List<BatchItem> LinkFolderTree(
        BatchItem rootFolder,
        IEnumerable<FolderTreeNodeInfo> flat,
        BatchTransfer batch,
        string destinationPath,
        string? spaceId,
        TransferDirection direction,
        ICurrentUser user)
    {
        var map = new Dictionary<string, BatchItem>(StringComparer.Ordinal);

        foreach (var item in flat)
        {
            // Nodes without an id are dropped, and when an id repeats, the last node with it wins.
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                continue;
            }

            // A blank parent id counts as none, so that node attaches to the root.
            var parentId = string.IsNullOrWhiteSpace(item.ParentId) ? null : item.ParentId;
            // Each folder points to the top-level root, using the root's RootFolderId when set and
            // its Id otherwise; the path fields stay null until AssignPathsRecursive fills them.
            map[item.Id] = new BatchItem
            {
                CiId = item.Id,
                Name = FileSanitizer.SanitizeFolderName(item.Name),
                TransferStatus = TransferStatus.Pending,
                PrepareStatus = PrepareStatus.Pending,
                VerificationStatus = VerificationStatus.Pending,
                BatchId = batch.Id,
                Batch = batch,
                RootFolderId = rootFolder.RootFolderId ?? rootFolder.Id,
                CreatedById = user.GetUserId().Value,
                Direction = direction,
                CiMd5Checksum = null,
                ParentCiFolderId = parentId,
                CiSpaceId = spaceId,
                Path = null,
                ServerAbsolutePath = null,
                FolderPath = null,
                Type = BatchItemType.Folder,
                Size = 0,
                IsFromCatalog = batch.IsCatalog
            };
        }

        // Nodes whose parent chain forms a cycle are never reached from the root, so they keep
        // null paths.
        foreach (var node in map.Values)
        {
            if (node.ParentCiFolderId is null
                || !map.TryGetValue(node.ParentCiFolderId, out var parent))
            {
                rootFolder.Children.Add(node);
            }
            else
            {
                parent.Children.Add(node);
            }
        }

        AssignPathsRecursive(rootFolder);

        // Returns only the new folder nodes, not the root itself.
        return map.Values.ToList();
    }

    private void AssignPathsRecursive(BatchItem root)
    {
        // Each directory is created before its children are visited, so parents exist on disk
        // before their subfolders.
        if (!api.DirectoryExists(root.Path))
        {
            api.CreateDirectory(root.Path);
        }

        foreach (var child in root.Children)
        {
            child.Path = Path.Combine(root.Path, child.Name);
            child.FolderPath = root.Path;
            // The server path is built from the parent's server path, separately from the local
            // path.
            child.ServerAbsolutePath = Helpers.ServerPathHelper.ResolveBatchItemServerPath(
                child.Name,
                root.ServerAbsolutePath,
                TransferDirection.Download);
            AssignPathsRecursive(child);
        }
    }
}
