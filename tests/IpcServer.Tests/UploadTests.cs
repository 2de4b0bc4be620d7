/*
 * Runs upload batches end to end against the stub service and checks both sides of each transfer.
 * UploadAsync sends CreateBatchTransferCommand and finds the new batch's id by its generated name.
 * WaitForBatchAsync polls that batch until a condition holds or time runs out. FindByPath walks
 * the stub's store to compare names and MD5s with the source bytes. Other checks cover events,
 * application state, the local status API, failure reasons for executable and empty files, and
 * sleep prevention while a throttled batch runs.
 */
using System.Security.Cryptography;
using Domain.Enums;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// Upload batches over the Io API, from the request to the verified batch.
/// </summary>
public class UploadTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    private static JToken Content(JObject message) => JToken.Parse((string)message["Content"]!);

    [Fact]
    public async Task ATreeAndAFileArriveWithTheirMd5AndTheBatchEndsVerified()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        // Source files live under the program's data path, so each run starts from its own
        // directory.
        var source = Directory.CreateDirectory(Path.Combine(server.DataPath, "upload")).FullName;
        var files = new Dictionary<string, byte[]>
        {
            ["Tree/a.txt"] = "a small file"u8.ToArray(),
            ["Tree/Sub/big.bin"] = RandomNumberGenerator.GetBytes(6_000_000),
            ["single.txt"] = "a single file"u8.ToArray(),
            ["run.exe"] = "MZ not really"u8.ToArray()
        };
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, path))!);
            await File.WriteAllBytesAsync(Path.Combine(source, path), bytes);
        }

        var workspace = await stubs.SpaceRootAsync("workspaces/workspace-io");
        var catalog = await stubs.SpaceRootAsync("catalogs/catalog-1");
        // Items are Tree and single.txt, so the batch is named "Tree (+1)"; see UploadAsync.
        var toWorkspace = await UploadAsync(server, "workspace-io", false, workspace, source, "Tree", "single.txt");
        var toCatalog = await UploadAsync(server, "catalog-1", true, catalog, source, "Tree", "run.exe");

        // Three files are counted: a.txt, big.bin and single.txt. Folders are not counted.
        var verified = await WaitForBatchAsync(server, toWorkspace, batch => (int)batch["VerifiedCount"]! == 3
            && (VerificationStatus)(int)batch["VerificationStatus"]! is VerificationStatus.Verified or VerificationStatus.Failed);
        Assert.Equal((BatchTransferStatus.Completed, VerificationStatus.Verified),
            ((BatchTransferStatus)(int)verified["TransferStatus"]!, (VerificationStatus)(int)verified["VerificationStatus"]!));
        Assert.Equal((3, 3), ((int)verified["TransferredCount"]!, (int)verified["VerifiedCount"]!));
        // run.exe is refused, so only the two Tree files verify and the batch fails with a reason.
        var withExecutable = await WaitForBatchAsync(server, toCatalog, batch => (int)batch["VerifiedCount"]! == 2
            && batch["FailureReasonCode"]!.Type != JTokenType.Null);
        Assert.Equal(2, (int)withExecutable["VerifiedCount"]!);
        Assert.Equal((BatchTransferStatus.Failed, TransferReasonCode.ExecutableFile),
            ((BatchTransferStatus)(int)withExecutable["TransferStatus"]!, (TransferReasonCode)(int)withExecutable["FailureReasonCode"]!));

        // The stand-in holds the same tree, names and bytes.
        var store = await stubs.StoreAsync();
        foreach (var (root, paths) in new[] { (workspace, new[] { "Tree/a.txt", "Tree/Sub/big.bin", "single.txt" }), (catalog, new[] { "Tree/a.txt", "Tree/Sub/big.bin" }) })
        {
            foreach (var path in paths)
            {
                var node = FindByPath(store, root, path);
                Assert.Equal(Convert.ToHexStringLower(MD5.HashData(files[path])), (string?)node["md5Checksum"]);
            }
        }

        // Single throws InvalidOperationException when no node matches, so this proves run.exe
        // never reached the catalog.
        Assert.Throws<InvalidOperationException>(() => FindByPath(store, catalog, "run.exe"));
        Assert.Contains(server.Messages, m => (string?)m["Type"] == "application-event" && (string?)Content(m)["Type"] == "FileTransferred");
        Assert.Contains(server.Messages, m => (string?)m["Type"] == "application-event" && (string?)Content(m)["Type"] == "TransferStarted");

        var state = Content(await server.RequestAsync("GetApplicationStateQuery", new { }));
        // Only the workspace batch counts; the catalog batch ended Failed.
        Assert.Equal(1, (int)state["CompletedBatchCount"]!);
        var md5 = Content(await server.RequestAsync("GetMd5ChecksumRequest", new { FilePath = Path.Combine(source, "single.txt") }));
        Assert.Equal((string?)FindByPath(store, workspace, "single.txt")["md5Checksum"], (string?)md5["Md5Checksum"]);
        var discovery = JObject.Parse(await File.ReadAllTextAsync(Path.Combine(server.DataPath, "local-transfer-status-api.json")));
        using var http = new HttpClient { BaseAddress = new Uri((string)discovery["baseUrl"]!) };
        var local = JObject.Parse(await http.GetStringAsync($"/transfers?batchId={toWorkspace}&pageSize=50"));
        // The local API lists 5 items for this batch: folders Tree and Sub plus files a.txt,
        // big.bin and single.txt.
        Assert.Equal(5, (int)local["totalCount"]!);
        Assert.All(local["items"]!.Where(item => (int)item["type"]! == (int)BatchItemType.Asset),
            item => Assert.Equal(((int)VerificationStatus.Verified, true), ((int)item["verificationStatus"]!, item["completedOn"]!.Type == JTokenType.Date)));
        // The completed folder batch still answers by its folder id, with the time it completed.
        var tree = JObject.Parse(await http.GetStringAsync($"/transfers/contents?folderIds={FindByPath(store, workspace, "Tree")["id"]}"));
        // Looking up by the Tree folder id on the remote side returns its one completed item.
        Assert.Equal(JTokenType.Date, tree["items"]!.Single()["completedOn"]!.Type);
    }

    [Fact]
    public async Task UploadSessionsPutTheFilesInS3AndAnEmptyFileFails()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var source = Directory.CreateDirectory(Path.Combine(server.DataPath, "upload")).FullName;
        var files = new Dictionary<string, byte[]>
        {
            ["Nested/Inner/big.bin"] = RandomNumberGenerator.GetBytes(6_000_000),
            ["Nested/a.txt"] = "nested file"u8.ToArray(),
            ["one.txt"] = "one file"u8.ToArray(),
            ["empty.txt"] = []
        };
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, path))!);
            await File.WriteAllBytesAsync(Path.Combine(source, path), bytes);
        }

        var root = await stubs.SpaceRootAsync("workspaces/workspace-s3");
        var batch = await UploadAsync(server, "workspace-s3", false, root, source, "Nested", "one.txt", "empty.txt");

        // The condition waits for the three good files to verify and a failure reason to be set,
        // whichever order they occur in.
        var ended = await WaitForBatchAsync(server, batch, b => (int)b["VerifiedCount"]! == 3 && b["FailureReasonCode"]!.Type != JTokenType.Null);
        // Every other file is verified; the empty one can't be retried, so the batch fails with its reason.
        Assert.Equal((3, 3), ((int)ended["TransferredCount"]!, (int)ended["VerifiedCount"]!));
        Assert.Equal((BatchTransferStatus.Failed, TransferReasonCode.EmptyFile),
            ((BatchTransferStatus)(int)ended["TransferStatus"]!, (TransferReasonCode)(int)ended["FailureReasonCode"]!));
        var store = await stubs.StoreAsync();
        foreach (var path in files.Keys.Where(path => path != "empty.txt"))
        {
            var node = FindByPath(store, root, path);
            // Each uploaded node records an S3 key, so these files went through upload sessions.
            Assert.NotNull((string?)node["s3Key"]);
            Assert.Equal(Convert.ToHexStringLower(MD5.HashData(files[path])), (string?)node["md5Checksum"]);
        }
    }

    [Fact]
    public async Task SleepIsPreventedWhileABatchRunsAndAllowedAfter()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        // At 100,000 bytes per second, the 3,500,000-byte file takes about 35 seconds.
        await server.RequestAsync("UpdateUploaderConfigurationRequest", new { MaxBytesPerSecond = 100_000 });
        var source = Directory.CreateDirectory(Path.Combine(server.DataPath, "upload")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(source, "slow.bin"), RandomNumberGenerator.GetBytes(3_500_000));

        var batch = await UploadAsync(server, "workspace-io", false, await stubs.SpaceRootAsync("workspaces/workspace-io"), source, "slow.bin");

        // The running batch shows its live speed.
        Assert.True((long)(await WaitForBatchAsync(server, batch, b => (long)b["Speed"]! > 0, 15))["Speed"]! > 0);
        // The worker looks every 30 seconds; the throttled upload takes 35.
        Assert.True(await WaitAsync(() => server.ChildCommandLines().Contains("sleep infinity"), 40));
        var state = Content(await server.RequestAsync("GetApplicationStateQuery", new { }));
        // While the batch runs, the state counts it as an in-progress upload.
        Assert.Equal(1, (int)state["InProgressUploadBatchCount"]!);
        // Once the batch leaves InProgress, the sleep-preventing child process must go away within
        // 40 seconds.
        await WaitForBatchAsync(server, batch, b => (BatchTransferStatus)(int)b["TransferStatus"]! != BatchTransferStatus.InProgress);
        Assert.True(await WaitAsync(() => !server.ChildCommandLines().Contains("sleep infinity"), 40));
    }

    /// <summary>
    /// Checks every 500 ms, seconds * 2 times, so 40 gives 80 checks. Returns false on timeout
    /// instead of throwing, so the caller's Assert.True reports it.
    /// </summary>
    private static async Task<bool> WaitAsync(Func<bool> condition, int seconds)
    {
        for (var waited = 0; waited < seconds * 2; waited++)
        {
            if (condition())
            {
                return true;
            }

            await Task.Delay(500);
        }

        return false;
    }

    /// <summary>
    /// Starts from a node holding only the root id and moves down one path segment at a time. Each
    /// step takes the single child with that parent and name, and throws if there is none or more
    /// than one.
    /// </summary>
    internal static JObject FindByPath(JObject store, string rootId, string path)
    {
        var node = new JObject { ["id"] = rootId };
        foreach (var name in path.Split('/'))
        {
            node = store["nodes"]!.Cast<JObject>().Single(n => (string?)n["parentId"] == (string?)node["id"] && (string?)n["name"] == name);
        }

        return node;
    }

    public static async Task<long> UploadAsync(IpcProcess server, string spaceId, bool isCatalog, string destination, string source, params string[] names)
    {
        // One item keeps its name; several take the first name plus the count of the rest, e.g.
        // "Tree" and "run.exe" give "Tree (+1)".
        var name = names.Length == 1 ? names[0] : $"{names[0]} (+{names.Length - 1})";
        var reply = await server.RequestAsync("CreateBatchTransferCommand", new
        {
            Direction = "Upload",
            CiSpaceId = spaceId,
            IsCatalog = isCatalog,
            DestinationCiFolderId = destination,
            Items = names.Select(item => new
            {
                Path = Path.Combine(source, item),
                Name = item,
                ParentFolderId = destination,
                Type = Directory.Exists(Path.Combine(source, item)) ? "Folder" : "Asset",
                Direction = "Upload",
                Size = File.Exists(Path.Combine(source, item)) ? new FileInfo(Path.Combine(source, item)).Length : 0
            })
        });
        Assert.Equal(200, (int)reply["StatusCode"]!);
        var page = Content(await server.RequestAsync("GetBatchTransfersQuery", new { Status = Array.Empty<string>(), PageNumber = 1, PageSize = 50 }));
        // Takes the highest id among batches with that name, which is the newest. Max throws if no
        // batch has that name.
        return page["Items"]!.Where(batch => (string?)batch["Name"] == name).Max(batch => (long)batch["Id"]!);
    }

    public static async Task<JToken> WaitForBatchAsync(IpcProcess server, long batchId, Func<JToken, bool> done, int seconds = 90)
    {
        // On timeout the last batch read is returned even if the condition failed, so the caller's
        // asserts show its state.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // Every poll reads the batch again through the IPC query, so the counts reflect the
            // program's current state.
            var batch = Content(await server.RequestAsync("GetBatchTransferByIdQuery", new { BatchId = batchId }));
            if (done(batch) || DateTime.UtcNow > deadline)
            {
                return batch;
            }

            await Task.Delay(500);
        }
    }
}
