/*
 * Drives the program's direct single-file upload and download requests through an IpcProcess and
 * checks them by the application-event messages it writes. Each event is a message of type
 * application-event whose Content is a JSON string. The helpers parse that string and match on its
 * Id, which is the transfer id the test chose rather than the request id. Each test stops or
 * pauses a transfer after its first reported part. It then collects the part numbers from every
 * event so far and hands them back in the resume request. Finally it compares the finished file's
 * MD5 with the source.
 */
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// The direct requests that move one file each and report through upload-* and download-* events.
/// </summary>
public class DirectTransferTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    /// <summary>
    /// Takes a snapshot of the messages received so far and returns the parsed events of one
    /// transfer in arrival order; it never waits.
    /// </summary>
    private static List<JObject> Events(IpcProcess server, string id) => server.Messages
        .Where(m => (string?)m["Type"] == "application-event")
        .Select(m => JObject.Parse((string)m["Content"]!))
        .Where(e => (string?)e["Id"] == id).ToList();

    /// <summary>
    /// Waits up to 60 seconds for an event of this transfer that satisfies the predicate. Matching
    /// events already queued count too, so an earlier message can satisfy the wait at once. Content
    /// is parsed once to test it and again to return it.
    /// </summary>
    private static async Task<JObject> EventAsync(IpcProcess server, string id, Func<JObject, bool> predicate) =>
        JObject.Parse((string)(await server.WaitForAsync(m => (string?)m["Type"] == "application-event"
            && JObject.Parse((string)m["Content"]!) is var e && (string?)e["Id"] == id && predicate(e), TimeSpan.FromSeconds(60)))["Content"]!);

    /// <summary>
    /// Merges the part-number arrays found under the given field across all events of the transfer,
    /// then drops duplicates and sorts them ascending. An event without that field adds nothing.
    /// </summary>
    private static List<int> Parts(IpcProcess server, string id, string name) =>
        Events(server, id).SelectMany(e => e[name]?.Values<int>() ?? []).Distinct().Order().ToList();

    [Fact]
    public async Task AStoppedUploadResumesFromItsPartsWithTheConfiguredConnections()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var file = Path.Combine(server.DataPath, "direct.bin");
        await File.WriteAllBytesAsync(file, RandomNumberGenerator.GetBytes(12 * 1024 * 1024));
        // One fixed connection capped at 2 MB/s keeps the 12 MB upload running for about six
        // seconds, so the stop lands mid-transfer.
        await server.RequestAsync("UpdateUploaderConfigurationRequest", new { ConcurrentConnections = 1, AutoAdjustConnections = false, MaxBytesPerSecond = 2 * 1024 * 1024 });

        server.Send("upload-1", "UploadAssetRequest", new { UploadId = "u-1", FilePath = file, FolderId = await stubs.SpaceRootAsync("workspaces/workspace-io"), SpaceId = "workspace-io" });
        // Stopping only after a part is reported gives the resume at least one part to skip.
        await EventAsync(server, "u-1", e => e["UploadedParts"]?.Any() == true);
        await server.RequestAsync("StopUploadRequest", new { UploadId = "u-1" });
        var stopped = await EventAsync(server, "u-1", e => (string?)e["Type"] == "upload-stopped");
        var progress = Events(server, "u-1").Where(e => (string?)e["Type"] == "upload-progress").ToList();
        Assert.All(progress, e => Assert.Equal(1, (int)e["TargetConnections"]!));
        // A larger maximum than minimum means progress was reported at least twice with growing
        // byte counts.
        Assert.True(progress.Max(e => (long)e["UploadedBytes"]!) > progress.Min(e => (long)e["UploadedBytes"]!));

        // PartCount 3 over 12 MB means 4 MB parts. The uploaded part list is read after the stop
        // event, so parts finished just before the stop are included.
        await server.RequestAsync("ResumeUploadRequest", new { UploadId = "u-1", FilePath = file, AssetId = (string?)stopped["AssetId"], PartCount = 3,
            UploadedPartNumbers = Parts(server, "u-1", "UploadedParts") }, TimeSpan.FromSeconds(60));
        await EventAsync(server, "u-1", e => (string?)e["Type"] == "upload-completed");
        // The asset id from the stopped event is looked up in the stubs' store, whose checksum
        // must equal the local file's lowercase hex MD5.
        var asset = (await stubs.StoreAsync())["nodes"]!.First(n => (string?)n["id"] == (string?)stopped["AssetId"]);
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(await File.ReadAllBytesAsync(file))), (string?)asset["md5Checksum"]);
    }

    [Fact]
    public async Task APausedDownloadResumesFromItsPartsAndACanceledOneEnds()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var large = (await stubs.StoreAsync())["nodes"]!.First(n => (string?)n["name"] == "large.bin");
        await server.RequestAsync("UpdateDownloaderConfigurationRequest", new { ChunkSize = 256 * 1024, ConcurrentConnections = 1, AutoAdjustConnections = false, MaxBytesPerSecond = 512 * 1024 });
        var request = new { DownloadId = "d-1", Location = $"{stubs.Api.BaseAddress}download/{large["id"]}", FolderPath = server.DataPath, FileName = "large.bin", FileSize = (long)large["size"]! };

        server.Send("download-1", "DownloadFileRequest", request);
        await EventAsync(server, "d-1", e => e["DownloadedParts"]?.Any() == true);
        await server.RequestAsync("PauseDownloadRequest", new { DownloadId = "d-1" });
        await EventAsync(server, "d-1", e => (string?)e["Type"] == "download-paused");
        var written = Parts(server, "d-1", "DownloadedParts");
        // Between 1 and 9 of the 10 parts: at least one was written before the pause, and at least
        // one is left for the resume.
        Assert.InRange(written.Count, 1, 9);

        // The resume repeats the original request's fields and adds the written parts, so only the
        // remaining ones are fetched.
        await server.RequestAsync("ResumeDownloadRequest", new { request.DownloadId, request.Location, request.FolderPath, request.FileName, request.FileSize, DownloadedParts = written }, TimeSpan.FromSeconds(60));
        await EventAsync(server, "d-1", e => (string?)e["Type"] == "download-completed");
        // Parts of the configured chunk size: 2.5 MB makes 10.
        Assert.Equal(Enumerable.Range(1, 10), Parts(server, "d-1", "DownloadedParts"));
        Assert.Equal((string?)large["md5Checksum"], Convert.ToHexStringLower(MD5.HashData(await File.ReadAllBytesAsync(Path.Combine(server.DataPath, "large.bin")))));

        // This second download omits FileSize and only needs one progress event before it is
        // canceled.
        server.Send("download-2", "DownloadFileRequest", new { DownloadId = "d-2", request.Location, request.FolderPath, FileName = "other.bin" });
        await EventAsync(server, "d-2", e => (string?)e["Type"] == "download-progress");
        await server.RequestAsync("CancelDownloadRequest", new { DownloadId = "d-2" });
        await EventAsync(server, "d-2", e => (string?)e["Type"] == "download-canceled");
    }
}
