/*
 * Drives the program as a separate process over its line-based request channel and checks upload
 * and download watch folders end to end. Shared helpers parse each reply's JSON "Content", create
 * an upload folder that mirrors into the "workspace-io" space root, and poll the stub store or the
 * local disk until a file shows up. Most checks poll with a deadline, because the server uploads,
 * counts and audits in the background. Each test starts its own server from the class fixture, and
 * two of them start a second one on the same data directory to check what was saved.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// Upload watch folders: the tree already there, what appears in it later, and a restart.
/// </summary>
public class WatchFolderTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    /// <summary>
    /// Replies and events carry their payload as a JSON string in "Content", so it is parsed a
    /// second time here.
    /// </summary>
    private static JToken Content(JObject message) => JToken.Parse((string)message["Content"]!);

    /// <summary>
    /// Keeps only "application-event" messages and returns the inner event "Type" of each, in
    /// arrival order and with repeats.
    /// </summary>
    private static List<string?> EventTypes(IpcProcess server) => server.Messages
        .Where(m => (string?)m["Type"] == "application-event").Select(m => (string?)Content(m)["Type"]).ToList();

    private async Task<string> CreateWatchFolderAsync(IpcProcess server, string path)
    {
        // The mirror target is the space root the fixture resolves, so every upload folder created
        // here mirrors into the same remote space.
        var reply = await server.RequestAsync("CreateUploadWatchFolderCommand", new { Path = path, CiSpaceId = "workspace-io", CiFolderId = await stubs.SpaceRootAsync("workspaces/workspace-io") });
        Assert.Equal(200, (int)reply["StatusCode"]!);
        // Returns the remote folder id that the server created for the local root, which is the id
        // MirroredAsync searches under.
        return (string)Content(reply)["RootDirectory"]!["CiFolderId"]!;
    }

    /// <summary>
    /// Waits until the stand-in holds the file under the mirror folder with the local bytes.
    /// </summary>
    private async Task MirroredAsync(string mirror, string path, string text)
    {
        // The expected checksum is the lowercase hex MD5 of the UTF-8 text; for example, "alpha"
        // must match the md5Checksum the store reports for the file.
        var md5 = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        // The delay sits in the loop's step part, so the first check runs at once and each later
        // one runs 500 ms after a miss.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(500))
        {
            var store = await stubs.StoreAsync();
            try
            {
                // A path that is not in the store yet throws InvalidOperationException from the
                // lookup; the filter swallows it only before the deadline, so after 60 seconds it
                // escapes and fails the test.
                if ((string?)UploadTests.FindByPath(store, mirror, path)["md5Checksum"] == md5)
                {
                    return;
                }
            }
            catch (InvalidOperationException) when (DateTime.UtcNow < deadline)
            {
            }

            // A file that is found but still has other bytes keeps the loop going until this
            // assertion fails at the deadline.
            Assert.True(DateTime.UtcNow < deadline, $"{path} was not mirrored");
        }
    }

    [Fact]
    public async Task TheTreeAndWhatIsAddedLaterAreMirroredWithTheirCounts()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        // The tree is built before the watch folder exists, so the first two files can only reach
        // the mirror through the initial scan, not through change events.
        var watched = Directory.CreateDirectory(Path.Combine(server.DataPath, "Watched")).FullName;
        Directory.CreateDirectory(Path.Combine(watched, "Sub"));
        await File.WriteAllTextAsync(Path.Combine(watched, "a.txt"), "alpha");
        await File.WriteAllTextAsync(Path.Combine(watched, "Sub", "b.txt"), "beta");

        var mirror = await CreateWatchFolderAsync(server, watched);
        await MirroredAsync(mirror, "a.txt", "alpha");
        await MirroredAsync(mirror, "Sub/b.txt", "beta");

        // These files appear after the watch folder is created, so they check the live watcher,
        // including a folder created together with its file.
        await File.WriteAllTextAsync(Path.Combine(watched, "c.txt"), "gamma");
        Directory.CreateDirectory(Path.Combine(watched, "New"));
        await File.WriteAllTextAsync(Path.Combine(watched, "New", "d.txt"), "delta");
        await MirroredAsync(mirror, "c.txt", "gamma");
        await MirroredAsync(mirror, "New/d.txt", "delta");
        // The rename comes after c.txt is mirrored, so it counts as a rename of a known file and
        // is checked through the audit log.
        File.Move(Path.Combine(watched, "c.txt"), Path.Combine(watched, "c2.txt"));

        JToken folder, audit;
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(500))
        {
            folder = Content(await server.RequestAsync("GetWatchFoldersQuery", new { PageNumber = 1, PageSize = 10 }))["Items"]![0]!;
            audit = Content(await server.RequestAsync("GetWatchAuditEntriesQuery", new { Path = watched, PageNumber = 1, PageSize = 100 }))["Items"]!;
            // Since && binds tighter than ||, the loop ends when both conditions hold or at the
            // deadline; on timeout the assertions below fail and show the last values.
            if ((int)folder["CompletedCount"]! == 4 && audit.Any(entry => ((string?)entry["Message"])!.StartsWith("File renamed")) || DateTime.UtcNow > deadline)
            {
                break;
            }
        }

        // Four files (a, Sub/b, c2, New/d) in two folders (Sub, New), and 5 + 4 + 5 + 5 = 19 bytes
        // for alpha, beta, gamma and delta.
        Assert.Equal((4, 4, 2, 19L), ((int)folder["FileCount"]!, (int)folder["CompletedCount"]!, (int)folder["FolderCount"]!, (long)folder["Size"]!));
        Assert.Equal(2, (int)folder["SyncStatus"]!);
        Assert.Contains(audit, entry => ((string?)entry["Message"])!.StartsWith("File renamed"));
        // The events seen form the superset, so each of the five listed types must have been
        // raised at least once.
        Assert.Subset(EventTypes(server).ToHashSet(), new HashSet<string?> { "WatchFolderCreated", "CiFolderCreated", "LocalFileCreated", "LocalFolderCreated", "LocalFileRenamed" });

        // The queries see the same folder by each of its keys, and an unknown id is not found.
        var id = (long)folder["Id"]!;
        var root = (long)folder["RootDirectoryId"]!;
        Assert.Equal(id, (long)Content(await server.RequestAsync("GetWatchFolderByIdQuery", new { WatchFolderId = id }))["Id"]!);
        // An id that no watch folder has must give a 404 status, not an empty success.
        Assert.Equal(404, (int)(await server.RequestAsync("GetWatchFolderByIdQuery", new { WatchFolderId = 999 }))["StatusCode"]!);
        Assert.Equal(id, (long)Content(await server.RequestAsync("GetWatchFolderByCiFolderIdQuery", new { CiFolderId = mirror }))["Id"]!);
        Assert.Single(Content(await server.RequestAsync("GetWatchFoldersByCiFolderIdsQuery", new { CiFolderIds = new[] { mirror } })));
        Assert.Single(Content(await server.RequestAsync("GetWatchFoldersByPathQuery", new { Path = watched })));
        // Only one watch folder exists at this point, so both the upload count and the up-to-date
        // count are expected to be 1.
        Assert.Equal((1, 1), ((int)Content(await server.RequestAsync("GetWatchFolderCountsQuery", new { }))["Uploads"]!, (int)Content(await server.RequestAsync("GetWatchFolderCountsQuery", new { }))["UpToDate"]!));
        var contents = Content(await server.RequestAsync("GetWatchFolderContentsQuery", new { FolderId = root, PageNumber = 1, PageSize = 10 }))["Items"]!;
        // The names are sorted ordinally so the check does not depend on the order the query
        // returns; the renamed c2.txt replaces c.txt.
        Assert.Equal(["New", "Sub", "a.txt", "c2.txt"], contents.Select(item => (string)item["Name"]!).Order(StringComparer.Ordinal));
        Assert.Equal(4, (int)Content(await server.RequestAsync("GetWatchFolderContentCountsQuery", new { FolderId = root }))["Completed"]!);
        Assert.Equal(4, (int)Content(await server.RequestAsync("GetWatchDirectoryByIdQuery", new { WatchDirectoryId = root }))["CompletedCount"]!);
        // A buffer size of 10 makes the report write in several passes, since the audit log
        // already holds more than ten entries for this folder.
        var report = Content(await server.RequestAsync("GenerateAuditReportCommand", new { DestinationPath = Path.Combine(server.DataPath, "audit.csv"), Path = watched, ReportBufferSize = 10 }));
        // The written CSV must have exactly one line more than the record count the command
        // reports.
        Assert.Equal((int)report["TotalRecords"]! + 1, (await File.ReadAllLinesAsync((string)report["FilePath"]!)).Length);

        // A file renamed before its create is read is found by a rescan; a renamed folder takes its
        // files' paths along, and a file deleted from it leaves the counts.
        await File.WriteAllTextAsync(Path.Combine(watched, "e.txt"), "epsilon");
        // The move follows the write at once, so the watcher may see the rename before it has read
        // the create.
        File.Move(Path.Combine(watched, "e.txt"), Path.Combine(watched, "e2.txt"));
        await MirroredAsync(mirror, "e2.txt", "epsilon");
        // The folder rename is only awaited through its audit entry, and the file inside it is
        // deleted afterwards under its new path.
        Directory.Move(Path.Combine(watched, "New"), Path.Combine(watched, "New2"));
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(500))
        {
            audit = Content(await server.RequestAsync("GetWatchAuditEntriesQuery", new { Path = watched, PageNumber = 1, PageSize = 100 }))["Items"]!;
            if (audit.Any(entry => ((string?)entry["Message"])!.StartsWith("Folder renamed")) || DateTime.UtcNow > deadline)
            {
                break;
            }
        }

        // The deleted file is reached under New2, so the count update depends on the folder rename
        // having been applied to its files.
        File.Delete(Path.Combine(watched, "New2", "d.txt"));
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(500))
        {
            folder = Content(await server.RequestAsync("GetWatchFoldersQuery", new { PageNumber = 1, PageSize = 10 }))["Items"]![0]!;
            if ((int)folder["FileCount"]! == 4 && (int)folder["CompletedCount"]! == 4 || DateTime.UtcNow > deadline)
            {
                break;
            }
        }

        // e2.txt adds 7 bytes and the deleted d.txt removes 5, so 19 + 7 - 5 = 21 with four files
        // still complete in two folders.
        Assert.Equal((4, 4, 2, 21L), ((int)folder["FileCount"]!, (int)folder["CompletedCount"]!, (int)folder["FolderCount"]!, (long)folder["Size"]!));

        // Folders created one after another each get the files already in them uploaded.
        var more = new List<string>();
        // Each of the ten folders already holds its file when it is registered, and the
        // registrations come back to back without waiting for uploads.
        for (var index = 0; index < 10; index++)
        {
            var path = Directory.CreateDirectory(Path.Combine(server.DataPath, $"More{index}")).FullName;
            await File.WriteAllTextAsync(Path.Combine(path, "f.txt"), $"f{index}");
            more.Add(await CreateWatchFolderAsync(server, path));
        }

        // Waiting starts only after all ten are registered, so each folder's initial upload must
        // finish even though later registrations overlapped it.
        for (var index = 0; index < 10; index++)
        {
            await MirroredAsync(more[index], "f.txt", $"f{index}");
        }

        // An empty path finds no entries beside the watch folder's own.
        var own = Content(await server.RequestAsync("GetWatchAuditEntriesQuery", new { Path = "", WatchFolderId = id, PageNumber = 1, PageSize = 1000 }))["Items"]!;
        // With WatchFolderId set, every entry must belong to this folder's tree, so entries from
        // the ten More folders or other paths must not appear.
        Assert.All(own, entry => Assert.StartsWith(watched, (string)entry["ResourcePath"]!));
    }

    [Fact]
    public async Task AfterARestartTheWatcherIsAttachedAgain()
    {
        string watched, mirror;
        await using (var first = await stubs.StartProgramAsync())
        {
            await StubsFixture.SignInAsync(first);
            watched = Directory.CreateDirectory(Path.Combine(first.DataPath, "Restarted")).FullName;
            mirror = await CreateWatchFolderAsync(first, watched);
        }

        // Path.GetDirectoryName(watched) is the first server's data directory, so the second
        // server starts from the same saved watch folder.
        await using var server = await IpcProcess.StartAsync(stubs.Environment, Path.GetDirectoryName(watched));
        await StubsFixture.SignInAsync(server);
        // The file is written only after this wait, so it is caught by the watcher the restarted
        // server attaches, not by a scan at creation.
        await Task.Delay(2000);
        await File.WriteAllTextAsync(Path.Combine(watched, "later.txt"), "later");
        await MirroredAsync(mirror, "later.txt", "later");
    }

    [Fact]
    public async Task PausedResumedDisabledAndDeletedFoldersWatchOnlyWhileEnabled()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var watched = Directory.CreateDirectory(Path.Combine(server.DataPath, "Managed")).FullName;
        var mirror = await CreateWatchFolderAsync(server, watched);
        // The local path does not exist yet, and the command is expected to create it.
        var download = await server.RequestAsync("CreateDownloadWatchFolderCommand", new { Path = Path.Combine(server.DataPath, "Mirror"), CiSpaceId = "workspace-io", CiFolderId = await stubs.SpaceRootAsync("workspaces/workspace-io") });
        Assert.Equal(1, (int)Content(download)["Direction"]!);
        Assert.True(Directory.Exists(Path.Combine(server.DataPath, "Mirror")));
        // The test addresses the upload folder as 1 and the download folder as 2, the order in
        // which this fresh server created them.
        async Task<int> StatusAsync() => (int)Content(await server.RequestAsync("GetWatchFolderByIdQuery", new { WatchFolderId = 1 }))["Status"]!;
        // A path inside a watch folder matches it; a sibling whose name it begins doesn't.
        async Task<int> MatchesAsync(string path) => Content(await server.RequestAsync("GetWatchFoldersByPathQuery", new { Path = path })).Count();
        // watched[..^1] drops the last character, which gives a sibling path such as ".../Manage"
        // that is a string prefix of the folder but not inside it.
        Assert.Equal((1, 0), (await MatchesAsync(Path.Combine(watched, "Sub")), await MatchesAsync(watched[..^1])));
        async Task<bool> SeenAsync(string name)
        {
            await File.WriteAllTextAsync(Path.Combine(watched, name), name);
            await Task.Delay(1500);
            // A file counts as seen if any application event so far has a ResourcePath ending in
            // its name; 1.5 seconds is the only wait before checking.
            return server.Messages.Any(m => (string?)m["Type"] == "application-event" && ((string?)Content(m)["ResourcePath"])?.EndsWith(name) == true);
        }

        await server.RequestAsync("PauseWatchFolderCommand", new { WatchFolderId = 1 });
        // After the pause the test expects status 1 and no event for a file written in the folder.
        Assert.Equal((1, false), (await StatusAsync(), await SeenAsync("paused.txt")));
        await server.RequestAsync("ResumeWatchFolderCommand", new { WatchFolderId = 1 });
        // Resuming must give status 0 and have the watcher react again.
        Assert.Equal((0, true), (await StatusAsync(), await SeenAsync("resumed.txt")));
        // A download folder paused and resumed leaves a local file alone, and the upload folder beside it goes on.
        await server.RequestAsync("PauseWatchFolderCommand", new { WatchFolderId = 2 });
        await server.RequestAsync("ResumeWatchFolderCommand", new { WatchFolderId = 2 });
        await File.WriteAllTextAsync(Path.Combine(server.DataPath, "Mirror", "local.txt"), "local");
        await File.WriteAllTextAsync(Path.Combine(watched, "beside.txt"), "beside");
        // The upload folder must keep mirroring while the download folder beside it has been
        // paused and resumed.
        await MirroredAsync(mirror, "beside.txt", "beside");
        // Checked after beside.txt is mirrored, so the download folder has had time to raise an
        // event for the local file if it were going to.
        Assert.DoesNotContain(server.Messages, m => (string?)m["Type"] == "application-event" && ((string?)Content(m)["ResourcePath"])?.EndsWith("local.txt") == true);
        await server.RequestAsync("DisableWatchFolderCommand", new { WatchFolderId = 1 });
        // Disabling must give status 3 and stop the watcher like a pause.
        Assert.Equal((3, false), (await StatusAsync(), await SeenAsync("disabled.txt")));
        await server.RequestAsync("DeleteWatchFolderCommand", new { WatchFolderId = 1 });
        Assert.Equal(404, (int)(await server.RequestAsync("GetWatchFolderByIdQuery", new { WatchFolderId = 1 }))["StatusCode"]!);

        // A quit right after a command exits cleanly, with that command's audit entry written.
        await server.RequestAsync("PauseWatchFolderCommand", new { WatchFolderId = 2 });
        // The quit is sent right after the pause reply, so the pause's audit entry must be written
        // before the process exits with code 0.
        server.SendLine("TERMINATE");
        Assert.Equal(0, await server.WaitForExitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains(server.Messages, m => (string?)m["Type"] == "SYSTEM-TERMINATED");
        await using var restarted = await IpcProcess.StartAsync(stubs.Environment, server.DataPath);
        await StubsFixture.SignInAsync(restarted);
        var audit = Content(await restarted.RequestAsync("GetWatchAuditEntriesQuery", new { Path = Path.Combine(server.DataPath, "Mirror"), PageNumber = 1, PageSize = 100 }))["Items"]!;
        // The download folder was paused twice, here and earlier, so two matching entries read
        // after the restart show that the last one was saved before exit.
        Assert.Equal(2, audit.Count(entry => (string?)entry["Message"] == "Paused watch folder 2."));
    }

    [Fact]
    public async Task ADownloadWatchFolderMirrorsTheRemoteTreeAndItsChanges()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        // Builds Remote with an Inner subfolder through the fixture's admin calls, acting as
        // another user of the remote space.
        var remote = (string)(await stubs.AdminAsync("folders", new { TargetFolderId = await stubs.SpaceRootAsync("workspaces/workspace-io"), Name = "Remote" }))["id"]!;
        var inner = (string)(await stubs.AdminAsync("folders", new { TargetFolderId = remote, Name = "Inner" }))["id"]!;
        var ids = new Dictionary<string, string>();
        foreach (var name in new[] { "x.txt", "y.txt", "z.txt", "w.txt", "v.txt" })
        {
            var file = Path.Combine(server.DataPath, name);
            // Each file's content is its name written twice, for example "x.txtx.txt", so a
            // renamed or moved file can still be identified by its bytes.
            await File.WriteAllTextAsync(file, name + name);
            ids[name] = (string)(await stubs.AdminAsync("assets", new { TargetFolderId = remote, Path = file }))["id"]!;
        }

        var local = Path.Combine(server.DataPath, "Down");
        Assert.Equal(200, (int)(await server.RequestAsync("CreateDownloadWatchFolderCommand", new { Path = local, CiSpaceId = "workspace-io", CiFolderId = remote }))["StatusCode"]!);
        async Task<bool> LandedAsync(string path, string text)
        {
            // Returns false instead of asserting, so callers join several checks in one
            // Assert.True; an IOException means the file is still being written and is retried.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(500))
            {
                try
                {
                    if (File.Exists(Path.Combine(local, path)) && await File.ReadAllTextAsync(Path.Combine(local, path)) == text)
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    // Still being written.
                }
            }

            return false;
        }

        // The download folder is created after the remote tree exists, so these files and the
        // Inner folder must come from its initial download.
        Assert.True(await LandedAsync("v.txt", "v.txtv.txt") && await LandedAsync("x.txt", "x.txtx.txt"));
        Assert.True(Directory.Exists(Path.Combine(local, "Inner")));

        // Each remote change as another user makes it, then what each handler does locally.
        var createdFolder = (string)(await stubs.AdminAsync("folders", new { TargetFolderId = remote, Name = "Created" }))["id"]!;
        var created = Path.Combine(server.DataPath, "created.txt");
        await File.WriteAllTextAsync(created, "created");
        await stubs.AdminAsync("assets", new { TargetFolderId = remote, Path = created });
        // The renamed, moved, copied, trashed and deleted files all belong to the initial tree, so
        // each change acts on a file already on disk.
        await stubs.AdminAsync("rename", new { Id = ids["x.txt"], Name = "x2.txt" });
        await stubs.AdminAsync("move", new { Id = ids["y.txt"], TargetFolderId = inner });
        await stubs.AdminAsync("copy", new { Id = ids["z.txt"], TargetFolderId = inner });
        await stubs.AdminAsync("trash", new { Id = ids["w.txt"] });
        await stubs.AdminAsync("delete", new { Id = ids["v.txt"] });

        // The renamed file keeps its bytes under the new name, and the copied z.txt lands in
        // Inner.
        Assert.True(await LandedAsync("created.txt", "created") && await LandedAsync("x2.txt", "x.txtx.txt") && await LandedAsync("Inner/y.txt", "y.txty.txt") && await LandedAsync("Inner/z.txt", "z.txtz.txt"));
        Assert.True(Directory.Exists(Path.Combine(local, "Created")));
        // The rename and the move must remove the old local files, not leave copies at the root.
        Assert.False(File.Exists(Path.Combine(local, "y.txt")) || File.Exists(Path.Combine(local, "x.txt")));
        async Task CapturedAsync(params string[] types)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(15); ; await Task.Delay(500))
            {
                var audit = Content(await server.RequestAsync("GetWatchAuditEntriesQuery", new { Path = local, PageNumber = 1, PageSize = 100 }))["Items"]!.Select(entry => (string?)entry["Message"]).ToList();
                // Duplicates in the list are counted, so ("DeleteAsset", "DeleteAsset") needs at
                // least two matching entries: the earlier delete of v.txt plus the new one.
                var captured = types.GroupBy(type => type).All(type => audit.Count(message => message == $"CI {type.Key} event captured.") >= type.Count());
                if (captured || DateTime.UtcNow > deadline)
                {
                    Assert.True(captured, string.Join("\n", audit));
                    break;
                }
            }
        }

        await CapturedAsync("CreateFolder", "CreateAsset", "RenameAsset", "MoveAsset", "CopyAsset", "TrashAsset", "DeleteAsset");
        // A renamed or moved folder takes its files' paths along, so a later rename of a file in it is made on disk.
        await stubs.AdminAsync("rename", new { Id = inner, Name = "Inner2" });
        Assert.True(await LandedAsync("Inner2/z.txt", "z.txtz.txt"));
        // y.txt now lies in the renamed folder, so its rename only lands if the folder rename
        // updated the stored paths of its files.
        await stubs.AdminAsync("rename", new { Id = ids["y.txt"], Name = "y2.txt" });
        Assert.True(await LandedAsync("Inner2/y2.txt", "y.txty.txt"));
        await stubs.AdminAsync("move", new { Id = inner, TargetFolderId = createdFolder });
        Assert.True(await LandedAsync("Created/Inner2/z.txt", "z.txtz.txt"));
        // After Inner2 has moved under Created, a second rename of y checks that the move also
        // updated the paths of its files.
        await stubs.AdminAsync("rename", new { Id = ids["y.txt"], Name = "y3.txt" });
        Assert.True(await LandedAsync("Created/Inner2/y3.txt", "y.txty.txt"));
        // A delete alone in its pass, then a folder trash.
        await stubs.AdminAsync("delete", new { Id = ids["x.txt"] });
        await CapturedAsync("DeleteAsset", "DeleteAsset");
        await stubs.AdminAsync("trash", new { Id = inner });
        await CapturedAsync("TrashFolder");

        // A new remote file never takes the name of a local file, even one the database doesn't know.
        async Task CreateSameNameAsync(int copy)
        {
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(server.DataPath, $"copy{copy}")).FullName, "n.txt");
            await File.WriteAllTextAsync(file, $"copy{copy}");
            await stubs.AdminAsync("assets", new { TargetFolderId = remote, Path = file });
        }

        await CreateSameNameAsync(0);
        Assert.True(await LandedAsync("n.txt", "copy0"));
        await CreateSameNameAsync(1);
        // A second remote file named n.txt lands as "n (1).txt" beside the first.
        Assert.True(await LandedAsync("n (1).txt", "copy1"));
        File.Delete(Path.Combine(local, "n (1).txt"));
        // "n (2).txt" is written only on disk, so the server's database has no record of it when
        // the next remote file arrives.
        await File.WriteAllTextAsync(Path.Combine(local, "n (2).txt"), "mine");
        await CreateSameNameAsync(2);
        // The next copy is expected as "n (3).txt", and the local file must keep its own content
        // "mine".
        Assert.True(await LandedAsync("n (3).txt", "copy2"));
        Assert.Equal("mine", await File.ReadAllTextAsync(Path.Combine(local, "n (2).txt")));
    }
}
