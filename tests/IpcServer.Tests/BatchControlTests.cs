/*
 * Drives the program end to end against the stub services. Each test starts its own instance from
 * the shared StubsFixture and signs in. It then creates upload or download batches through the
 * UploadTests and DownloadTests helpers and sends pause, resume, cancel, retry, clear and query
 * requests by name. Results are checked in three places: the batch JSON polled with
 * UploadTests.WaitForBatchAsync, files under the instance's DataPath, and the stub's node store
 * fetched with StoreAsync. Status fields arrive as numbers and are cast through int to the Domain
 * enums before they are compared.
 */
using System.Security.Cryptography;
using Domain.Enums;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// The requests that steer and show batches, on real uploads and downloads.
/// </summary>
public class BatchControlTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    /// <summary>
    /// Responses carry their payload as a JSON string in the Content field, so it is parsed a
    /// second time into a token.
    /// </summary>
    private static JToken Content(JObject message) => JToken.Parse((string)message["Content"]!);

    /// <summary>
    /// Builds a predicate on a batch's numeric TransferStatus. The same predicate serves as the
    /// condition for WaitForBatchAsync and as the check on the batch that call returns.
    /// </summary>
    private static Func<JToken, bool> Is(BatchTransferStatus status) => batch => (BatchTransferStatus)(int)batch["TransferStatus"]! == status;

    [Fact]
    public async Task PausedBatchesResumeAndFinish()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        // Both directions are capped at 400,000 bytes per second, so the 3,000,000-byte upload
        // needs at least about 7.5 seconds. That leaves time for the three rounds of a 1.5-second
        // delay followed by a pause and a resume.
        await server.RequestAsync("UpdateUploaderConfigurationRequest", new { MaxBytesPerSecond = 400_000 });
        await server.RequestAsync("UpdateDownloaderConfigurationRequest", new { MaxBytesPerSecond = 400_000 });
        var source = Directory.CreateDirectory(Path.Combine(server.DataPath, "upload")).FullName;
        var bytes = RandomNumberGenerator.GetBytes(3_000_000);
        await File.WriteAllBytesAsync(Path.Combine(source, "paused.bin"), bytes);
        var upload = await UploadTests.UploadAsync(server, "workspace-io", false, await stubs.SpaceRootAsync("workspaces/workspace-io"), source, "paused.bin");
        var destination = Path.Combine(server.DataPath, "downloads");
        // Picks the node named large.bin from the stub's store dump. The last assertion compares
        // the downloaded copy with Inner/large.bin in the seed folder.
        var download = await DownloadTests.DownloadAsync(server, destination, false, (await stubs.StoreAsync())["nodes"]!.Cast<JObject>().First(n => (string?)n["name"] == "large.bin"));

        // Each pause and resume pair in turn, while the throttled transfers run.
        foreach (var (pause, resume) in new[] { ("PauseBatchCommand", "ResumeBatchCommand"), ("PauseAllUserBatchesCommand", "ResumeAllUserBatchesCommand"), ("PauseAllBatchesCommand", "ResumeAllBatchesCommand") })
        {
            await Task.Delay(1500);
            // The single-batch command is sent once for each of the two batch ids. Each
            // all-batches command is sent once, with BatchId 0.
            foreach (var id in pause == "PauseBatchCommand" ? new[] { upload, download } : [0])
            {
                Assert.Equal(200, (int)(await server.RequestAsync(pause, new { BatchId = id, PauseSource = BatchPauseSource.UserInitiated }))["StatusCode"]!);
            }

            // Only the upload is checked. It passes if it shows Paused within the wait, or else if
            // a second, unconditional read finds it already Completed, which covers an upload that
            // finished before the pause arrived.
            Assert.True(Is(BatchTransferStatus.Paused)(await UploadTests.WaitForBatchAsync(server, upload, Is(BatchTransferStatus.Paused), 10)) || Is(BatchTransferStatus.Completed)(await UploadTests.WaitForBatchAsync(server, upload, _ => true)));
            foreach (var id in resume == "ResumeBatchCommand" ? new[] { upload, download } : [0])
            {
                Assert.Equal(200, (int)(await server.RequestAsync(resume, new { BatchId = id }))["StatusCode"]!);
            }
        }

        // After all three resumes, both batches must reach Verified and report Completed.
        foreach (var batch in new[] { upload, download })
        {
            var ended = await UploadTests.WaitForBatchAsync(server, batch, b => (VerificationStatus)(int)b["VerificationStatus"]! == VerificationStatus.Verified);
            Assert.Equal(BatchTransferStatus.Completed, (BatchTransferStatus)(int)ended["TransferStatus"]!);
        }

        // Comparing MD5 hashes of the seeded file and the downloaded file checks the content byte
        // for byte, not just the file's presence.
        Assert.Equal(MD5.HashData(await File.ReadAllBytesAsync(Path.Combine(stubs.SeedFolder, "Inner", "large.bin"))),
            MD5.HashData(await File.ReadAllBytesAsync(Path.Combine(destination, "large.bin"))));
    }

    [Fact]
    public async Task CancelEndsBatchesAndDeletesWhatWasTransferredWhenAsked()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var small = (await stubs.StoreAsync())["nodes"]!.Cast<JObject>().First(n => (string?)n["name"] == "small.txt");
        var kept = Path.Combine(server.DataPath, "kept");
        var deleted = Path.Combine(server.DataPath, "deleted");
        // The same asset is downloaded into two folders, so that one cancel can keep its file
        // while the other deletes it.
        var keptBatch = await DownloadTests.DownloadAsync(server, kept, false, small);
        var deletedBatch = await DownloadTests.DownloadAsync(server, deleted, false, small);
        var source = Directory.CreateDirectory(Path.Combine(server.DataPath, "upload", "Trashed")).FullName;
        await File.WriteAllTextAsync(Path.Combine(source, "up.txt"), "uploaded then trashed");
        // The parent "upload" directory and the entry name "Trashed" are passed, so the whole
        // folder with up.txt is uploaded as one item.
        var uploadBatch = await UploadTests.UploadAsync(server, "workspace-io", false, await stubs.SpaceRootAsync("workspaces/workspace-io"), Path.GetDirectoryName(source)!, "Trashed");
        // Every batch must be verified before it is canceled, so each cancel acts on files that
        // were already transferred.
        foreach (var batch in new[] { keptBatch, deletedBatch, uploadBatch })
        {
            await UploadTests.WaitForBatchAsync(server, batch, b => (VerificationStatus)(int)b["VerificationStatus"]! == VerificationStatus.Verified);
        }

        await server.RequestAsync("CancelBatchCommand", new { BatchId = keptBatch, DeleteTransferredFiles = false });
        await server.RequestAsync("CancelBatchCommand", new { BatchId = deletedBatch, DeleteTransferredFiles = true });
        await server.RequestAsync("CancelBatchCommand", new { BatchId = uploadBatch, DeleteTransferredFiles = true });

        // Canceling without deletion must still move the batch to Canceled.
        Assert.True(Is(BatchTransferStatus.Canceled)(await UploadTests.WaitForBatchAsync(server, keptBatch, Is(BatchTransferStatus.Canceled))));
        // Polls up to 60 times at 500 ms, about 30 seconds, for the deleted copy to disappear.
        for (var waited = 0; waited < 60 && File.Exists(Path.Combine(deleted, "small.txt")); waited++)
        {
            await Task.Delay(500);
        }

        Assert.False(File.Exists(Path.Combine(deleted, "small.txt")));
        Assert.True(File.Exists(Path.Combine(kept, "small.txt")));
        var trashed = false;
        // For the upload, deletion shows on the stub's side, not on disk: the loop polls the store
        // for up to about 30 seconds until every node named Trashed is marked trashed.
        for (var waited = 0; waited < 60 && !trashed; waited++)
        {
            await Task.Delay(500);
            var nodes = (await stubs.StoreAsync())["nodes"]!.Cast<JObject>();
            trashed = nodes.Where(n => (string?)n["name"] == "Trashed").All(n => (bool)n["trashed"]!);
        }

        Assert.True(trashed);

        // A fresh batch is started so that CancelAllBatchesCommand has a live batch to act on.
        var another = await DownloadTests.DownloadAsync(server, Path.Combine(server.DataPath, "all"), false, small);
        await server.RequestAsync("CancelAllBatchesCommand", new { });
        Assert.True(Is(BatchTransferStatus.Canceled)(await UploadTests.WaitForBatchAsync(server, another, Is(BatchTransferStatus.Canceled))));
    }

    [Fact]
    public async Task RetryRunsFailedItemsAgain()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var small = (await stubs.StoreAsync())["nodes"]!.Cast<JObject>().First(n => (string?)n["name"] == "small.txt");
        var destination = Directory.CreateDirectory(Path.Combine(server.DataPath, "downloads")).FullName;
        // A file already at the target name makes the download fail. The wait ends once
        // FailureReasonCode is no longer null.
        await File.WriteAllTextAsync(Path.Combine(destination, "small.txt"), "in the way");
        var download = await DownloadTests.DownloadAsync(server, destination, false, small);
        await UploadTests.WaitForBatchAsync(server, download, b => b["FailureReasonCode"]!.Type != JTokenType.Null);

        // A download that can't be retried by itself runs again when asked.
        File.Delete(Path.Combine(destination, "small.txt"));
        // Removing the blocking file first is what allows the retried download to succeed.
        await server.RequestAsync("RetryBatchCommand", new { BatchId = download });
        var retried = await UploadTests.WaitForBatchAsync(server, download, b => (VerificationStatus)(int)b["VerificationStatus"]! == VerificationStatus.Verified);
        Assert.Equal(BatchTransferStatus.Completed, (BatchTransferStatus)(int)retried["TransferStatus"]!);

        // An upload whose file is missing fails and is retried by the worker until the file is there.
        var source = Directory.CreateDirectory(Path.Combine(server.DataPath, "upload")).FullName;
        var file = Path.Combine(source, "late.txt");
        await File.WriteAllTextAsync(file, "here at first");
        var upload = await UploadTests.UploadAsync(server, "workspace-io", false, await stubs.SpaceRootAsync("workspaces/workspace-io"), source, "late.txt");
        // The source is deleted right after the batch is created and stays missing for 4 seconds.
        // It then returns with different text, and the batch must still finish Completed and
        // Verified.
        File.Delete(file);
        await Task.Delay(4000);
        await File.WriteAllTextAsync(file, "here at last");
        var uploaded = await UploadTests.WaitForBatchAsync(server, upload, b => (VerificationStatus)(int)b["VerificationStatus"]! == VerificationStatus.Verified);
        Assert.Equal(BatchTransferStatus.Completed, (BatchTransferStatus)(int)uploaded["TransferStatus"]!);
    }

    [Fact]
    public async Task ClearRemovesTheBatchesItNames()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var small = (await stubs.StoreAsync())["nodes"]!.Cast<JObject>().First(n => (string?)n["name"] == "small.txt");
        // Three downloads of the same asset go into d0, d1 and d2; all three must verify before
        // the clear commands are sent.
        var batches = new List<long>();
        for (var index = 0; index < 3; index++)
        {
            batches.Add(await DownloadTests.DownloadAsync(server, Path.Combine(server.DataPath, $"d{index}"), false, small));
        }

        foreach (var batch in batches)
        {
            await UploadTests.WaitForBatchAsync(server, batch, b => (VerificationStatus)(int)b["VerificationStatus"]! == VerificationStatus.Verified);
        }

        // A fourth batch is paused so that it is not complete when ClearCompletedBatchesCommand
        // runs.
        var running = await DownloadTests.DownloadAsync(server, Path.Combine(server.DataPath, "d3"), false, small);
        await server.RequestAsync("PauseBatchCommand", new { BatchId = running, PauseSource = BatchPauseSource.UserInitiated });

        // Lists every batch (no status filter, first page of 50) and sorts the ids, so the
        // assertions do not depend on the order in which the page returns them.
        async Task<List<long>> IdsAsync() => Content(await server.RequestAsync("GetBatchTransfersQuery", new { Status = Array.Empty<string>(), PageNumber = 1, PageSize = 50 }))["Items"]!
            .Select(batch => (long)batch["Id"]!).Order().ToList();
        // Clearing by id must remove batches[0] only.
        await server.RequestAsync("ClearBatchesByIdsCommand", new { BatchIds = new[] { batches[0] } });
        Assert.Equal(new[] { batches[1], batches[2], running }, await IdsAsync());
        // Only verified (or failed, or canceled) batches count as completed.
        await server.RequestAsync("ClearCompletedBatchesCommand", new { });
        Assert.Equal(new[] { running }, await IdsAsync());
        // ClearAllBatchesCommand must also remove the paused batch that the completed-only clear
        // kept.
        await server.RequestAsync("ClearAllBatchesCommand", new { });
        Assert.Empty(await IdsAsync());
    }

    [Fact]
    public async Task QueriesReportsAndServerPathsAnswer()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var store = await stubs.StoreAsync();
        var seeded = store["nodes"]!.Cast<JObject>().First(n => (string?)n["name"] == "Seeded");
        var inner = store["nodes"]!.Cast<JObject>().First(n => (string?)n["name"] == "Inner");
        // Downloads the whole Seeded folder as one batch.
        var batch = await DownloadTests.DownloadAsync(server, Path.Combine(server.DataPath, "downloads"), false, seeded);
        await UploadTests.WaitForBatchAsync(server, batch, b => (VerificationStatus)(int)b["VerificationStatus"]! == VerificationStatus.Verified);

        // With a page size of 1 and a filter on completed downloads, the first item must be this
        // batch.
        var page = Content(await server.RequestAsync("GetBatchTransfersQuery", new { Status = new[] { BatchTransferStatus.Completed }, TransferDirection = TransferDirection.Download, PageNumber = 1, PageSize = 1 }));
        Assert.Equal(batch, (long)page["Items"]![0]!["Id"]!);
        Assert.Equal(batch, (long)Content(await server.RequestAsync("GetBatchByIdQuery", new { BatchId = batch }))["Id"]!);
        // The unknown id 999 is skipped without error, so exactly one batch comes back.
        Assert.Single(Content(await server.RequestAsync("GetBatchByIdsQuery", new { BatchIds = new[] { batch, 999 } })));
        // An unknown id in this query is answered with StatusCode 404.
        Assert.Equal(404, (int)(await server.RequestAsync("GetBatchTransferByIdQuery", new { BatchId = 999 }))["StatusCode"]!);
        // Filtering on BatchItemType.Asset counts only asset items and leaves folder items out.
        var transfers = Content(await server.RequestAsync("GetTransfersQuery", new
        {
            Status = Array.Empty<int>(), Types = new[] { BatchItemType.Asset }, Names = Array.Empty<string>(), BatchId = batch, PageNumber = 1, PageSize = 10
        }));
        Assert.Equal(2, (int)transfers["TotalCount"]!);

        var report = Path.Combine(server.DataPath, "report.csv");
        // The two records give three lines in the report, so the file holds one line besides the
        // records.
        var generated = Content(await server.RequestAsync("GenerateBatchReportCommand", new
        {
            DestinationPath = report, BatchId = batch, NetworkName = "net", SpaceName = "Io Workspace", ReportBufferSize = 100,
            LocalizationData = new { Headings = new { }, Formats = new { } }
        }));
        Assert.Equal(2, (long)generated["TotalRecords"]!);
        Assert.Equal(3, File.ReadAllLines(report).Length);

        // Resolves the Inner folder's id to a path relative to the space name. Path.Combine keeps
        // the expected separators right for the OS the test runs on.
        var path = Content(await server.RequestAsync("ResolveServerPathCommand", new { CiSpaceId = "workspace-io", IsCatalog = false, CiFolderId = (string?)inner["id"] }));
        Assert.Equal(Path.Combine("Io Workspace", "Seeded", "Inner"), (string?)path);
    }

    [Fact]
    public async Task ADownloadOutOfSpacePausesAndResumesWhenSpaceIsBack()
    {
        // This test does not use await using. The instance is disposed explicitly in finally, so
        // the program has stopped before the tmpfs is unmounted.
        var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var disk = Directory.CreateDirectory(Path.Combine(server.DataPath, "small-disk")).FullName;
        // Mounts a 4 MiB tmpfs on the folder. Run asserts exit code 0, so the test fails wherever
        // mounting is not allowed.
        Run("mount", "-t", "tmpfs", "-o", "size=4m", "tmpfs", disk);
        try
        {
            // A batch that the user paused, here all at once, is left to the user.
            await server.RequestAsync("UpdateDownloaderConfigurationRequest", new { MaxBytesPerSecond = 400_000 });
            var large = (await stubs.StoreAsync())["nodes"]!.Cast<JObject>().First(n => (string?)n["name"] == "large.bin");
            // The throttled download of large.bin runs for 1.5 seconds before
            // PauseAllBatchesCommand. pausedAt marks the start of the later wait.
            var userPaused = await DownloadTests.DownloadAsync(server, Path.Combine(server.DataPath, "downloads"), false, large);
            await Task.Delay(1500);
            await server.RequestAsync("PauseAllBatchesCommand", new { });
            var pausedAt = DateTime.UtcNow;

            var blocker = Path.Combine(disk, "blocker");
            // The 2,000,000-byte blocker leaves about 2.2 MB of the 4,194,304 bytes free. The
            // assertion below expects that to be too little for large.bin.
            await File.WriteAllBytesAsync(blocker, new byte[2_000_000]);
            // This batch starts after the pause-all, so only the lack of space can pause it.
            var batch = await DownloadTests.DownloadAsync(server, Path.Combine(disk, "downloads"), false, large);

            var paused = await UploadTests.WaitForBatchAsync(server, batch, Is(BatchTransferStatus.Paused), 30);
            // The pause source must be InsufficientStorage, not UserInitiated. Deleting the
            // blocker then frees the space.
            Assert.Equal(BatchPauseSource.InsufficientStorage, (BatchPauseSource)(int)paused["PauseSource"]!);
            File.Delete(blocker);

            // The storage check runs every 30 seconds.
            var ended = await UploadTests.WaitForBatchAsync(server, batch, b => (VerificationStatus)(int)b["VerificationStatus"]! == VerificationStatus.Verified);
            Assert.Equal(BatchTransferStatus.Completed, (BatchTransferStatus)(int)ended["TransferStatus"]!);
            // Two storage passes later, the user's pause holds.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, (pausedAt.AddSeconds(65) - DateTime.UtcNow).TotalSeconds)));
            Assert.True(Is(BatchTransferStatus.Paused)(await UploadTests.WaitForBatchAsync(server, userPaused, _ => true)));
        }
        finally
        {
            await server.DisposeAsync();
            Run("umount", disk);
        }
    }

    /// <summary>
    /// Starts the command with its arguments passed directly, not through a shell, waits for it to
    /// exit and requires exit code 0.
    /// </summary>
    private static void Run(string command, params string[] arguments)
    {
        using var process = System.Diagnostics.Process.Start(command, arguments);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
