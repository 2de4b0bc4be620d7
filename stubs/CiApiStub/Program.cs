// Stand-in for the remote content service that the program talks to, which can't be had here: the
// Ci API (CI_API_BASE_URL), its upload Io API (IO_API_BASE_URL) and, for upload sessions, the S3 that
// moto_server serves. One in-memory store of spaces, folders, assets and events, served at the root of
// one loopback URL. Only the calls that the program makes are here, plus /admin routes that make remote
// changes for tests and tries. Start it with stubs/start-stubs.sh (see the README).
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using CiApiStub;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
var store = new Store(app.Configuration["s3"]);
if (app.Configuration["seed"] is { Length: > 0 } seed)
{
    store.Seed(seed);
}

await store.CreateBucketAsync();

// Any non-empty bearer token is accepted; the part and download URLs carry their own authority, as
// presigned URLs do, and /admin is for tests and tries.
app.Use(async (context, next) =>
{
    var path = context.Request.Path.Value ?? "";
    var authorization = context.Request.Headers.Authorization.ToString();
    if (!path.StartsWith("/parts/") && !path.StartsWith("/download/") && !path.StartsWith("/admin/")
        && (!authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length
            || store.Run(() => store.RevokedTokens.Contains(authorization["Bearer ".Length..]))))
    {
        await Error("Unauthorized", "A bearer token is required.", 401).ExecuteAsync(context);
        return;
    }

    await next();
});

app.MapGet("/user", () => store.User);

app.MapGet("/workspaces/{id}", (string id) => SpaceReply(id, "workspace"));
app.MapGet("/catalogs/{id}", (string id) => SpaceReply(id, "catalog"));

app.MapGet("/folders/{id}", (string id) => store.Run(() =>
    store.FindFolder(id) is { } folder ? Results.Json(store.FolderItem(folder)) : NotFound(id)));

app.MapGet("/folders/{id}/parents", (string id) => store.Run(() =>
{
    if (store.FindFolder(id) is not { } folder)
    {
        return NotFound(id);
    }

    var ancestors = new List<object>();
    for (var parent = store.Parent(folder); parent != null; parent = store.Parent(parent))
    {
        ancestors.Insert(0, store.FolderItem(parent));
    }

    return Results.Json(new { items = ancestors, errors = Array.Empty<object>() });
}));

app.MapGet("/folders/{id}/tree", (string id, long? limit, long? offset) => store.Run(() =>
{
    if (store.FindFolder(id) is not { } folder)
    {
        return NotFound(id);
    }

    var descendants = store.Descendants(folder).ToList();
    var folders = descendants.Where(node => node.IsFolder).ToList();
    var files = descendants.Where(node => !node.IsFolder).ToList();
    return Results.Json(new
    {
        folderId = folder.Id,
        folderName = folder.Name,
        totalFiles = files.Count,
        totalFileSizeInBytes = files.Sum(file => file.Size),
        items = folders.Skip((int)(offset ?? 0)).Take((int)(limit ?? 10000))
            .Select(node => new { folderId = node.Id, folderName = node.Name, parentFolderId = node.ParentId }),
        count = folders.Count,
        limit = limit ?? 10000,
        offset = offset ?? 0
    });
}));

app.MapGet("/folders/{id}/assets/download", (HttpContext context, string id, int? limit, int? offset) => store.Run(() =>
{
    if (store.FindFolder(id) is not { } folder)
    {
        return NotFound(id);
    }

    var assets = store.Children(folder).Where(node => !node.IsFolder).ToList();
    return Results.Json(new
    {
        limit = limit ?? 100,
        offset = offset ?? 0,
        count = assets.Count,
        items = assets.Skip(offset ?? 0).Take(limit ?? 100).Select(asset => store.DownloadItem(asset, BaseUrl(context)))
    });
}));

app.MapPost("/folders", (CreateFolderBody body) => store.Run(() =>
{
    var space = store.Spaces.FirstOrDefault(s => s.Id == (body.WorkspaceId ?? body.CatalogId));
    var parent = string.IsNullOrEmpty(body.ParentFolderId)
        ? (space == null ? null : store.FindFolder(space.RootFolderId))
        : store.FindFolder(body.ParentFolderId);
    if (parent == null || string.IsNullOrWhiteSpace(body.Name))
    {
        return Error("InvalidRequest", "The parent folder or the name is missing.", 400);
    }

    // A folder of that name already under the parent is answered again, so a resent request does
    // not make a second one.
    var folder = store.Children(parent).FirstOrDefault(node => node.IsFolder && node.Name == body.Name)
                 ?? store.AddFolder(parent, body.Name, record: true);
    var folderSpace = store.SpaceOf(folder);
    return Results.Json(new
    {
        name = folder.Name,
        folderId = folder.Id,
        parentId = folder.ParentId,
        workspaceId = folderSpace.Type == "workspace" ? folderSpace.Id : null
    });
}));

app.MapPost("/folders/details/bulk", (IdsBody body) => store.Run(() => Results.Json(new
{
    // Trashed folders keep their details until they are deleted, as assets do.
    items = (body.FolderIds ?? []).Select(id => store.Find(id, includeRemoved: true)).OfType<Node>().Where(node => node.IsFolder).Select(store.FolderItem)
})));

app.MapPost("/folders/trash", (IdsBody body) => store.Run(() =>
{
    foreach (var folder in (body.FolderIds ?? []).Select(store.FindFolder).OfType<Node>())
    {
        store.Change(folder, "TrashFolder", node => node.Trashed = true);
    }

    return Results.Json(new { });
}));

app.MapPost("/assets/create", (List<CreateAssetBody> body) => store.Run(() =>
{
    var items = new List<object>();
    var errors = new List<object>();
    foreach (var request in body)
    {
        if (store.CreateAsset(request) is { } asset)
        {
            items.Add(new { id = asset.Id, name = asset.Name });
        }
        else
        {
            errors.Add(new { id = (string?)null, name = request.Name, kind = "Asset", code = "FolderNotFound", message = "The folder does not exist." });
        }
    }

    return Results.Json(new { count = items.Count, items, errors });
}));

app.MapPost("/assets", (CreateAssetBody body) => store.Run(() => store.CreateAsset(body) is { } asset
    ? Results.Json(new { id = asset.Id, name = asset.Name })
    : Error("FolderNotFound", "The folder does not exist.", 404)));

app.MapPost("/assets/details/bulk", async (IdsBody body) =>
{
    var ids = body.AssetIds ?? [];
    await store.ReadUploadedObjectsAsync(ids);
    return store.Run(() =>
    {
        // Trashed assets keep their details until they are deleted.
        var assets = ids.Select(id => store.Find(id, includeRemoved: true)).OfType<Node>().Where(node => !node.IsFolder).ToList();
        return Results.Json(new { count = assets.Count, limit = ids.Count, offset = 0, items = assets.Select(store.AssetDetails) });
    });
});

app.MapPost("/assets/trash", (IdsBody body) => store.Run(() =>
{
    var errors = new List<object>();
    foreach (var id in body.AssetIds ?? [])
    {
        var asset = store.Find(id, includeRemoved: true);
        if (asset is not { IsFolder: false } || asset.Deleted)
        {
            errors.Add(new { id, kind = "Asset", errorCode = asset == null ? "AssetNotFound" : "AssetDeleted", errorMessage = "The asset can't be trashed." });
        }
        else if (asset.Trashed)
        {
            errors.Add(new { id, kind = "Asset", errorCode = "AssetTrashed", errorMessage = "The asset is already trashed." });
        }
        else
        {
            store.Change(asset, "TrashAsset", node => node.Trashed = true);
        }
    }

    return errors.Count == 0
        ? Results.Json(new { })
        : Error("BulkOperationFailed", "Some assets were not trashed.", 400, errors);
}));

app.MapPost("/assets/download/bulk", (HttpContext context, IdsBody body) => store.Run(() =>
{
    var items = new List<object>();
    var errors = new List<object>();
    foreach (var id in (body.AssetIds ?? []).Distinct())
    {
        if (store.Find(id) is { IsFolder: false } asset)
        {
            items.Add(store.DownloadItem(asset, BaseUrl(context)));
        }
        else
        {
            errors.Add(new { id, errorCode = "AssetNotFound", errorMessage = "The asset does not exist." });
        }
    }

    return Results.Json(new { items, errors });
}));

app.MapDelete("/assets/{id}", (string id) => store.Run(() =>
{
    if (store.Find(id) is not { IsFolder: false } asset)
    {
        return NotFound(id);
    }

    store.Change(asset, "DeleteAsset", node => node.Deleted = true);
    return Results.Json(new { });
}));

app.MapPost("/events", (EventsBody body) => store.Run(() =>
{
    var since = body.Since is { } value ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : DateTime.MinValue;
    var spaceId = body.WorkspaceId ?? body.CatalogId;
    var matching = store.Events
        .Where(e => e.SpaceId == spaceId && e.CreatedOn >= since)
        .Where(e => body.Type == null || body.Type.Contains(e.Type))
        .Where(e => body.AssetId == null || e.Assets.Any(asset => asset.Id == body.AssetId))
        .ToList();
    if (body.OrderDirection == "desc")
    {
        matching.Reverse();
    }

    return Results.Json(new
    {
        count = matching.Count,
        limit = body.Limit,
        offset = body.Offset,
        items = matching.Skip(body.Offset).Take(body.Limit)
    });
}));

app.MapPost("/upload-sessions", (UploadSessionBody body) => store.Run(() =>
{
    var items = new List<object>();
    var errors = new List<object>();
    var packageId = Store.NewId("p");
    foreach (var (request, index) in body.Assets.Select((asset, index) => (asset, index)))
    {
        var folder = store.FindFolder(request.FolderId ?? "");
        if (folder == null)
        {
            errors.Add(new { index, correlationId = request.CorrelationId, name = request.Name, code = "FolderNotFound", message = "The folder does not exist." });
            continue;
        }

        var asset = store.AddAsset(folder, request.Name, null, record: true);
        asset.Size = request.Size;
        asset.Status = "Uploading";
        asset.S3Key = $"{packageId}/{asset.Id}";
        items.Add(new { id = asset.Id, correlationId = request.CorrelationId, name = asset.Name, size = asset.Size, folderId = folder.Id, s3Key = asset.S3Key });
    }

    return Results.Json(new { uploadPackageId = packageId, credentials = store.Credentials(packageId), items, errors });
}));

app.MapPost("/upload-sessions/{packageId}/credentials/refresh", (string packageId) =>
    Results.Json(new { credentials = store.Credentials(packageId) }));

// The Io API's multipart upload: an asset gets a part size, its parts go up to URLs of this stand-in,
// and the completed asset is assembled from them.
app.MapPost("/upload/multipart", (MultipartBody body) => store.Run(() =>
    store.CreateAsset(new CreateAssetBody(body.Name, body.Size, body.WorkspaceId, body.CatalogId, body.FolderId)) is { } asset
        ? StartMultipart(asset, body)
        : Error("FolderNotFound", "The folder does not exist.", 404)));

app.MapPost("/assets/{id}/upload/multipart", (string id, MultipartBody body) => store.Run(() =>
    store.Find(id) is { IsFolder: false } asset ? StartMultipart(asset, body) : NotFound(id)));

app.MapPost("/upload/multipart/{id}/batch", (HttpContext context, string id, PartsBody body) => store.Run(() =>
{
    if (store.Find(id) is not { IsFolder: false } asset)
    {
        return NotFound(id);
    }

    return Results.Json(new
    {
        assetId = asset.Id,
        parts = body.PartNumbers.Select(number =>
        {
            var start = (number - 1) * asset.PartSize;
            var end = Math.Min(start + asset.PartSize, asset.Size) - 1;
            return new
            {
                partNumber = number,
                uploadUrl = $"{BaseUrl(context)}/parts/{asset.Id}/{number}",
                startOffset = start,
                endOffset = end,
                size = end - start + 1,
                kind = "Part"
            };
        })
    });
}));

app.MapPut("/parts/{id}/{number:int}", async (HttpContext context, string id, int number) =>
{
    using var buffer = new MemoryStream();
    await context.Request.Body.CopyToAsync(buffer);
    var bytes = buffer.ToArray();
    return store.Run(() =>
    {
        if (store.Find(id) is not { IsFolder: false } asset)
        {
            return NotFound(id);
        }

        asset.Parts[number] = bytes;
        context.Response.Headers.ETag = $"\"{Convert.ToHexStringLower(MD5.HashData(bytes))}\"";
        return Results.Ok();
    });
});

app.MapPost("/upload/multipart/{id}/batch/complete", (string id, PartsBody body) => store.Run(() =>
{
    if (store.Find(id) is not { IsFolder: false } asset)
    {
        return NotFound(id);
    }

    var done = body.PartNumbers.Where(asset.Parts.ContainsKey).ToList();
    var missing = body.PartNumbers.Except(done).ToList();
    return Results.Json(new
    {
        completeCount = done.Count,
        errorCount = missing.Count,
        errors = missing.Select(number => new { partNumber = number, kind = "Part", errorCode = "PartNotUploaded", errorMessage = "The part was not uploaded." }),
        complete = done.Select(number => new { kind = "Part", partNumber = number })
    });
}));

app.MapPost("/upload/multipart/{id}/complete", (string id) => store.Run(() =>
{
    if (store.Find(id) is not { IsFolder: false } asset)
    {
        return NotFound(id);
    }

    if (asset.Status == "Complete")
    {
        return Error("InvalidAssetState", "Asset is already uploaded and available.", 409);
    }

    var partCount = asset.PartSize == 0 ? 0 : (int)((asset.Size + asset.PartSize - 1) / asset.PartSize);
    if (partCount > 0 && Enumerable.Range(1, partCount).Any(number => !asset.Parts.ContainsKey(number)))
    {
        return Error("NoPartsUploaded", "Not every part of the asset was uploaded.", 400);
    }

    store.Complete(asset, Enumerable.Range(1, partCount).SelectMany(number => asset.Parts[number]).ToArray());
    asset.Parts.Clear();
    return Results.Json(new { assetId = asset.Id });
}));

// A download location: the asset's bytes, with Range requests answered by 206.
app.MapGet("/download/{id}", (string id) => store.Run(() =>
    store.Find(id) is { IsFolder: false, Data: { } data }
        ? Results.Bytes(data, "application/octet-stream", enableRangeProcessing: true)
        : NotFound(id)));

// Admin routes: remote changes made as another user would make them, and the store as it stands.
app.MapPost("/admin/folders", (AdminBody body) => store.Run(() =>
    store.FindFolder(body.TargetFolderId ?? "") is { } parent
        ? Results.Json(store.FolderItem(store.AddFolder(parent, body.Name!, record: true)))
        : NotFound(body.TargetFolderId)));

app.MapPost("/admin/assets", (AdminBody body) => store.Run(() =>
{
    if (store.FindFolder(body.TargetFolderId ?? "") is not { } parent)
    {
        return NotFound(body.TargetFolderId);
    }

    var data = File.ReadAllBytes(body.Path!);
    return Results.Json(store.AssetDetails(store.AddAsset(parent, body.Name ?? Path.GetFileName(body.Path!), data, record: true)));
}));

app.MapPost("/admin/rename", (AdminBody body) => store.Run(() => store.Find(body.Id!) is { } node
    ? Ok(store.Change(node, node.IsFolder ? "RenameFolder" : "RenameAsset", n => n.Name = body.Name!))
    : NotFound(body.Id)));

app.MapPost("/admin/move", (AdminBody body) => store.Run(() =>
    store.Find(body.Id!) is { } node && store.FindFolder(body.TargetFolderId ?? "") is { } target
        ? Ok(store.Move(node, target))
        : NotFound(body.Id)));

app.MapPost("/admin/copy", (AdminBody body) => store.Run(() =>
    store.Find(body.Id!) is { } node && store.FindFolder(body.TargetFolderId ?? "") is { } target
        ? Results.Json(store.Copy(node, target))
        : NotFound(body.Id)));

app.MapPost("/admin/trash", (AdminBody body) => store.Run(() => store.Find(body.Id!) is { } node
    ? Ok(store.Change(node, node.IsFolder ? "TrashFolder" : "TrashAsset", n => n.Trashed = true))
    : NotFound(body.Id)));

app.MapPost("/admin/untrash", (AdminBody body) => store.Run(() => store.Find(body.Id!, includeRemoved: true) is { Deleted: false } node
    ? Ok(store.Change(node, node.IsFolder ? "UntrashFolder" : "UntrashAsset", n => n.Trashed = false))
    : NotFound(body.Id)));

app.MapPost("/admin/delete", (AdminBody body) => store.Run(() => store.Find(body.Id!, includeRemoved: true) is { } node
    ? Ok(store.Change(node, node.IsFolder ? "DeleteFolder" : "DeleteAsset", n => n.Deleted = true))
    : NotFound(body.Id)));

// A revoked token gets 401 from then on, as an expired one does.
app.MapPost("/admin/revoke", (AdminBody body) => store.Run(() => Results.Json(store.RevokedTokens.Add(body.Name!))));

app.MapGet("/admin/store", () => store.Run(() => Results.Json(new
{
    spaces = store.Spaces,
    nodes = store.Nodes.Values.Select(node => new
    {
        id = node.Id, name = node.Name, isFolder = node.IsFolder, parentId = node.ParentId, spaceId = node.SpaceId,
        size = node.Size, status = node.Status, md5Checksum = node.Md5, trashed = node.Trashed, deleted = node.Deleted,
        s3Key = node.S3Key
    }),
    events = store.Events
})));

app.Run();
return;

IResult SpaceReply(string id, string type) => store.Run(() =>
    store.Spaces.FirstOrDefault(space => space.Id == id && space.Type == type) is { } space
        ? Results.Json(new
        {
            id = space.Id, name = space.Name, type = space.Type, rootFolderId = space.RootFolderId,
            storage = new { allotted = space.Allotted, used = store.UsedBytes(space) },
            flags = new { isUploadSessionEnabled = space.UploadSessions }
        })
        : NotFound(id));

IResult StartMultipart(Node asset, MultipartBody body)
{
    if (Store.IsExecutable(asset.Name))
    {
        return Error("InvalidFileType", "Executable files can't be uploaded.", 400);
    }

    asset.Size = body.Size;
    asset.PartSize = body.PartSize;
    asset.Status = "Uploading";
    var partCount = body.PartSize == 0 ? 0 : (int)((body.Size + body.PartSize - 1) / body.PartSize);
    return Results.Json(new { assetId = asset.Id, partCount });
}

IResult Ok(Node node) => Results.Json(new { id = node.Id, name = node.Name });

IResult NotFound(string? id) => Error("NotFound", $"{id} was not found.", 404);

static IResult Error(string code, string message, int status, List<object>? errors = null) =>
    Results.Json(new { code, message, requestId = Guid.NewGuid().ToString("N"), errors = errors ?? [] }, statusCode: status);

static string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

namespace CiApiStub
{
    public record CreateFolderBody(string Name, string? ParentFolderId, string? WorkspaceId, string? CatalogId, JsonElement? Acl);

    public record CreateAssetBody(string Name, long Size, string? WorkspaceId, string? CatalogId, string? FolderId);

    public record MultipartBody(string Name, long Size, long PartSize, bool CreateManifest, string? WorkspaceId, string? CatalogId, string? FolderId);

    public record PartsBody(List<int> PartNumbers);

    public record IdsBody(List<string>? AssetIds, List<string>? FolderIds);

    public record EventsBody(string? WorkspaceId, string? CatalogId, int Limit, int Offset, string? OrderDirection,
        List<string>? Type, string? AssetId, DateTime? Since);

    public record UploadSessionAsset(string CorrelationId, string Name, long Size, string? FolderId);

    public record UploadSessionBody(string SpaceId, string? RootFolderId, List<UploadSessionAsset> Assets);

    public record AdminBody(string? Id, string? Name, string? TargetFolderId, string? Path);

    public record Space(string Id, string Name, string Type, string RootFolderId, long Allotted, bool UploadSessions);

    public record EventItem(string Id, string Name, string? Context);

    public record Event(string Id, string Type, DateTime CreatedOn, object CreatedBy, string SpaceId,
        List<EventItem> Assets, List<EventItem> Folders, List<object> Spaces);

    public class Node
    {
        public required string Id { get; init; }
        public required string Name { get; set; }
        public bool IsFolder { get; init; }
        public string? ParentId { get; set; }
        public required string SpaceId { get; set; }
        public long Size { get; set; }
        public byte[]? Data { get; set; }
        public string Status { get; set; } = "Complete";
        public string? Md5 { get; set; }
        public DateTime CreatedOn { get; init; } = DateTime.UtcNow;
        public bool Trashed { get; set; }
        public bool Deleted { get; set; }
        public long PartSize { get; set; }
        public Dictionary<int, byte[]> Parts { get; } = [];
        public string? S3Key { get; set; }
    }
}
