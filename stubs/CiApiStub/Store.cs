using System.Security.Cryptography;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace CiApiStub;

/// <summary>
/// The stand-in's in-memory state: the user, two workspaces and a catalog with their root folders, the
/// folders and assets under them, and the events that record every change. One lock guards it all.
/// </summary>
public class Store
{
    private const string Bucket = "ci-uploads";
    private static readonly string[] ExecutableExtensions = [".exe", ".bat", ".cmd", ".com", ".msi", ".scr"];
    private readonly Lock _lock = new();
    private readonly AmazonS3Client? _s3;

    public Store(string? s3Endpoint)
    {
        _s3 = s3Endpoint == null ? null : new AmazonS3Client(new BasicAWSCredentials("stub-access-key", "stub-secret-key"),
            new AmazonS3Config { ServiceURL = s3Endpoint, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
        AddSpace("workspace-io", "Io Workspace", "workspace", uploadSessions: false);
        AddSpace("workspace-s3", "Session Workspace", "workspace", uploadSessions: true);
        AddSpace("catalog-1", "Catalog", "catalog", uploadSessions: false);
    }

    public object User { get; } = new { id = "user-1", name = "Test User", firstName = "Test", lastName = "User", email = "Test.User@example.com" };

    public List<Space> Spaces { get; } = [];

    public Dictionary<string, Node> Nodes { get; } = [];

    public List<Event> Events { get; } = [];

    public HashSet<string> RevokedTokens { get; } = [];

    public static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    public static bool IsExecutable(string name) =>
        ExecutableExtensions.Contains(Path.GetExtension(name.TrimEnd()), StringComparer.OrdinalIgnoreCase);

    public T Run<T>(Func<T> action)
    {
        using (_lock.EnterScope())
        {
            return action();
        }
    }

    /// <summary>
    /// A node that is neither deleted nor trashed, nor under a trashed folder.
    /// </summary>
    public Node? Find(string id, bool includeRemoved = false)
    {
        if (!Nodes.TryGetValue(id, out var node) || node.Deleted)
        {
            return null;
        }

        for (var current = node; !includeRemoved && current != null; current = Parent(current))
        {
            if (current.Trashed || current.Deleted)
            {
                return null;
            }
        }

        return node;
    }

    public Node? FindFolder(string id) => Find(id) is { IsFolder: true } folder ? folder : null;

    public Node? Parent(Node node) => node.ParentId == null ? null : Nodes[node.ParentId];

    public IEnumerable<Node> Children(Node folder) =>
        Nodes.Values.Where(node => node.ParentId == folder.Id && !node.Trashed && !node.Deleted).OrderBy(node => node.CreatedOn);

    public IEnumerable<Node> Descendants(Node folder) =>
        Children(folder).SelectMany(child => child.IsFolder ? Descendants(child).Prepend(child) : [child]);

    public Space SpaceOf(Node node) => Spaces.Single(space => space.Id == node.SpaceId);

    public long UsedBytes(Space space) => Nodes.Values.Where(node => node.SpaceId == space.Id && !node.Deleted).Sum(node => node.Size);

    public object FolderItem(Node folder)
    {
        var space = SpaceOf(folder);
        var parent = Parent(folder);
        return new
        {
            id = folder.Id,
            name = folder.Name,
            size = Descendants(folder).Sum(node => node.Size),
            createdOn = folder.CreatedOn,
            kind = "Folder",
            workspaceId = space.Type == "workspace" ? space.Id : null,
            workspace = space.Type == "workspace" ? new { id = space.Id, name = space.Name } : null,
            catalog = space.Type == "catalog" ? new { id = space.Id, name = space.Name } : null,
            md5Checksum = (string?)null,
            parentId = folder.ParentId,
            parentFolder = parent == null ? null : new { id = parent.Id, name = parent.Name, context = "parent" }
        };
    }

    public object AssetDetails(Node asset)
    {
        var space = SpaceOf(asset);
        var folder = Parent(asset)!;
        return new
        {
            id = asset.Id,
            name = asset.Name,
            size = asset.Size,
            createdOn = asset.CreatedOn,
            type = "file",
            status = asset.Status,
            md5Checksum = asset.Md5,
            isDeleted = asset.Deleted,
            isTrashed = asset.Trashed,
            folder = new { id = folder.Id, name = folder.Name, context = "parent" },
            workspace = space.Type == "workspace" ? new { id = space.Id, name = space.Name } : null,
            catalog = space.Type == "catalog" ? new { id = space.Id, name = space.Name } : null
        };
    }

    public object DownloadItem(Node asset, string baseUrl) => new
    {
        id = asset.Id,
        name = asset.Name,
        kind = "Asset",
        status = asset.Status,
        size = asset.Size,
        location = asset.Data == null ? null : $"{baseUrl}/download/{asset.Id}",
        isExecutableFile = IsExecutable(asset.Name),
        isUploading = asset.Status is "Created" or "Uploading",
        isDownloadable = asset.Data != null,
        md5Checksum = asset.Md5
    };

    public Node AddFolder(Node parent, string name, bool record)
    {
        var folder = new Node { Id = NewId("f"), Name = name, IsFolder = true, ParentId = parent.Id, SpaceId = parent.SpaceId };
        Nodes[folder.Id] = folder;
        if (record)
        {
            Record("CreateFolder", folder, [], [Item(folder, null), Item(parent, "parent")]);
        }

        return folder;
    }

    public Node AddAsset(Node folder, string name, byte[]? data, bool record)
    {
        var asset = new Node { Id = NewId("a"), Name = name, ParentId = folder.Id, SpaceId = folder.SpaceId, Status = "Created" };
        Nodes[asset.Id] = asset;
        if (data != null)
        {
            Complete(asset, data);
        }

        if (record)
        {
            Record("CreateAsset", asset, [Item(asset, null)], [Item(folder, "parent")]);
        }

        return asset;
    }

    /// <summary>
    /// An asset without bytes yet, in the given folder or else at the root of the given space.
    /// </summary>
    public Node? CreateAsset(CreateAssetBody request)
    {
        var space = Spaces.FirstOrDefault(s => s.Id == (request.WorkspaceId ?? request.CatalogId));
        var folder = FindFolder(request.FolderId ?? space?.RootFolderId ?? "");
        if (folder == null)
        {
            return null;
        }

        var asset = AddAsset(folder, request.Name, null, record: true);
        asset.Size = request.Size;
        return asset;
    }

    public void Complete(Node asset, byte[] data)
    {
        asset.Data = data;
        asset.Size = data.Length;
        asset.Md5 = Convert.ToHexStringLower(MD5.HashData(data));
        asset.Status = "Complete";
    }

    public Node Change(Node node, string eventType, Action<Node> change)
    {
        change(node);
        if (node.IsFolder)
        {
            Record(eventType, node, [], [Item(node, null)]);
        }
        else
        {
            Record(eventType, node, [Item(node, null)], [Item(Parent(node)!, "parent")]);
        }

        return node;
    }

    public Node Move(Node node, Node target)
    {
        var source = Parent(node)!;
        foreach (var moved in Descendants(node).Prepend(node))
        {
            moved.SpaceId = target.SpaceId;
        }

        node.ParentId = target.Id;
        if (node.IsFolder)
        {
            Record("MoveFolder", node, [], [Item(node, "source"), Item(target, "target")]);
        }
        else
        {
            Record("MoveAsset", node, [Item(node, "source"), Item(node, "target")], [Item(source, "source"), Item(target, "target")]);
        }

        return node;
    }

    public object Copy(Node node, Node target)
    {
        var copy = CopyInto(node, target);
        if (node.IsFolder)
        {
            Record("CopyFolder", copy, [], [Item(node, "source"), Item(target, "target"), Item(copy, "child")]);
            return FolderItem(copy);
        }

        Record("CopyAsset", copy, [Item(node, "source"), Item(copy, "target")], [Item(target, "target")]);
        return AssetDetails(copy);
    }

    public object Credentials(string packageId) => new
    {
        accessKeyId = "stub-access-key",
        secretAccessKey = "stub-secret-key",
        sessionToken = $"stub-session-{Guid.NewGuid():N}",
        expiresOn = DateTime.UtcNow.AddHours(1),
        bucket = Bucket,
        region = "us-east-1",
        prefix = packageId
    };

    public async Task CreateBucketAsync()
    {
        if (_s3 != null)
        {
            await _s3.PutBucketAsync(Bucket);
        }
    }

    /// <summary>
    /// An upload-session asset is complete once its object stands in S3; its bytes are read back
    /// from there.
    /// </summary>
    public async Task ReadUploadedObjectsAsync(IEnumerable<string> ids)
    {
        var pending = Run(() => ids.Select(id => Find(id))
            .OfType<Node>()
            .Where(node => _s3 != null && node.S3Key != null && node.Status != "Complete")
            .ToList());
        foreach (var asset in pending)
        {
            try
            {
                using var response = await _s3!.GetObjectAsync(Bucket, asset.S3Key);
                using var data = new MemoryStream();
                await response.ResponseStream.CopyToAsync(data);
                Run(() =>
                {
                    Complete(asset, data.ToArray());
                    return asset;
                });
            }
            catch (AmazonS3Exception exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Not uploaded yet: the asset stays Uploading.
            }
        }
    }

    /// <summary>
    /// The folder at the given path becomes a folder of the same name at the root of the Io
    /// workspace, with its subfolders and files.
    /// </summary>
    public void Seed(string path)
    {
        var root = Nodes[Spaces[0].RootFolderId];
        SeedInto(root, new DirectoryInfo(path));
    }

    private void SeedInto(Node parent, DirectoryInfo directory)
    {
        var folder = AddFolder(parent, directory.Name, record: false);
        foreach (var file in directory.EnumerateFiles().OrderBy(file => file.Name))
        {
            AddAsset(folder, file.Name, File.ReadAllBytes(file.FullName), record: false);
        }

        foreach (var child in directory.EnumerateDirectories().OrderBy(child => child.Name))
        {
            SeedInto(folder, child);
        }
    }

    private Node CopyInto(Node node, Node target)
    {
        if (!node.IsFolder)
        {
            var asset = AddAsset(target, node.Name, node.Data, record: false);
            asset.Size = node.Size;
            return asset;
        }

        var folder = AddFolder(target, node.Name, record: false);
        foreach (var child in Children(node).ToList())
        {
            CopyInto(child, folder);
        }

        return folder;
    }

    private void AddSpace(string id, string name, string type, bool uploadSessions)
    {
        var root = new Node { Id = NewId("f"), Name = name, IsFolder = true, SpaceId = id };
        Nodes[root.Id] = root;
        Spaces.Add(new Space(id, name, type, root.Id, 1L << 40, uploadSessions));
    }

    private static EventItem Item(Node node, string? context) => new(node.Id, node.Name, context);

    private void Record(string type, Node node, List<EventItem> assets, List<EventItem> folders)
    {
        var space = SpaceOf(node);
        Events.Add(new Event(NewId("e"), type, DateTime.UtcNow, new { id = "user-1", name = "Test User", email = "test.user@example.com" },
            space.Id, assets, folders, [new { id = space.Id, name = space.Name }]));
    }
}
