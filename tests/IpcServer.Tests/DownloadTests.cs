/*
 * Exercises batch downloads through the IPC program and, in one test, the downloader library
 * directly inside a ProgramHost. DownloadAsync builds a CreateBatchTransferCommand from nodes of
 * the stubs' store and returns the highest batch id listed afterwards. The other tests poll that
 * id through UploadTests.WaitForBatchAsync until the batch's transfer and verification status
 * settle. Results are checked against the seeded files on disk and the store's MD5 checksums. The
 * cases cover name collisions, the override flag, an asset id the service does not know, and a
 * resume that must skip parts it is told are already written.
 */
using System.Security.Cryptography;
using Domain.Enums;
using Downloader;
using Downloader.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// Download batches of the stand-in's seeded content, and the downloader's parts.
/// </summary>
public class DownloadTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    /// <summary>
    /// A reply's Content is itself a JSON string, so it is parsed a second time.
    /// </summary>
    private static JToken Content(JObject message) => JToken.Parse((string)message["Content"]!);

    [Fact]
    public async Task SeededContentLandsWithItsTreeAndMd5()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var store = await stubs.StoreAsync();
        var seeded = Node(store, "Seeded");
        var single = Node(store, "small.txt");
        var destination = Path.Combine(server.DataPath, "downloads");

        // small.txt lies inside Seeded too, so the two go in separate batches: a batch leaves an asset
        // that it has already downloaded out of its folders' scans.
        var batch = await DownloadAsync(server, destination, false, seeded);
        var singles = await DownloadAsync(server, destination, false, single, single);

        foreach (var id in new[] { batch, singles })
        {
            // Each batch must reach two verified items, and its verification must have settled as
            // Verified or Failed before its final status is compared.
            var ended = await UploadTests.WaitForBatchAsync(server, id, b => (int)b["VerifiedCount"]! == 2
                && (VerificationStatus)(int)b["VerificationStatus"]! is VerificationStatus.Verified or VerificationStatus.Failed);
            Assert.Equal((BatchTransferStatus.Completed, VerificationStatus.Verified),
                ((BatchTransferStatus)(int)ended["TransferStatus"]!, (VerificationStatus)(int)ended["VerificationStatus"]!));
        }
        // Every seeded file, nested folders included, must reappear under destination/Seeded with
        // the same relative path and the same bytes.
        foreach (var file in Directory.GetFiles(stubs.SeedFolder, "*", SearchOption.AllDirectories))
        {
            var local = Path.Combine(destination, "Seeded", Path.GetRelativePath(stubs.SeedFolder, file));
            Assert.Equal(MD5.HashData(await File.ReadAllBytesAsync(file)), MD5.HashData(await File.ReadAllBytesAsync(local)));
        }

        // Two assets of one name in a batch get two paths.
        Assert.True(File.Exists(Path.Combine(destination, "small.txt")));
        Assert.True(File.Exists(Path.Combine(destination, "small (1).txt")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AFileAlreadyOnDiskFailsUnlessItIsOverridden(bool overrideExisting)
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var single = Node(await stubs.StoreAsync(), "small.txt");
        var destination = Directory.CreateDirectory(Path.Combine(server.DataPath, "downloads")).FullName;
        await File.WriteAllTextAsync(Path.Combine(destination, "small.txt"), "already here");

        var batch = await DownloadAsync(server, destination, overrideExisting, single);

        // With override on, the wait ends once verification succeeds; with it off, the wait ends
        // as soon as any failure reason code is set.
        var ended = await UploadTests.WaitForBatchAsync(server, batch, b => overrideExisting
            ? (VerificationStatus)(int)b["VerificationStatus"]! is VerificationStatus.Verified
            : b["FailureReasonCode"]!.Type != JTokenType.Null);
        if (overrideExisting)
        {
            Assert.Equal((string?)single["md5Checksum"], Convert.ToHexStringLower(MD5.HashData(await File.ReadAllBytesAsync(Path.Combine(destination, "small.txt")))));
        }
        else
        {
            Assert.Equal(TransferReasonCode.FileAlreadyExists, (TransferReasonCode)(int)ended["FailureReasonCode"]!);
            // The failed download left the existing file's text untouched.
            Assert.Equal("already here", await File.ReadAllTextAsync(Path.Combine(destination, "small.txt")));
        }
    }

    [Fact]
    public async Task AnAssetGoneFromTheServiceFailsTheBatch()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);
        var single = Node(await stubs.StoreAsync(), "small.txt");
        // The clone keeps the real node's size and checksum, so only the id and name point at an
        // asset the service lacks.
        var gone = (JObject)single.DeepClone();
        (gone["id"], gone["name"]) = ("a-gone", "gone.txt");

        var batch = await DownloadAsync(server, Path.Combine(server.DataPath, "downloads"), false, single, gone);

        // Waits until the batch leaves InProgress. One failed item out of the two is enough to
        // mark the whole batch Failed.
        var ended = await UploadTests.WaitForBatchAsync(server, batch, b => (BatchTransferStatus)(int)b["TransferStatus"]! != BatchTransferStatus.InProgress, 40);
        Assert.Equal((BatchTransferStatus.Failed, 1), ((BatchTransferStatus)(int)ended["TransferStatus"]!, (int)ended["FailedCount"]!));
    }

    [Fact]
    public async Task PartsArePlannedByChunkSizeAndAResumeSkipsTheWrittenOnes()
    {
        // Uses the downloader service from the host's container instead of the IPC process, so its
        // parts and progress events can be observed directly.
        await using var host = await ProgramHost.CreateAsync();
        var large = Node(await stubs.StoreAsync(), "large.bin");
        var seeded = await File.ReadAllBytesAsync(Path.Combine(stubs.SeedFolder, "Inner", "large.bin"));
        var folder = Directory.CreateTempSubdirectory("resume-").FullName;
        var path = Path.Combine(folder, "large.bin");
        // Parts 1 and 3 stand on disk as garbage: a resume that names them must not fetch them again.
        var onDisk = seeded.ToArray();
        // The assertions below show 1 MB parts, so the 2.5 MB file has three parts. Filling 0 to 1
        // MB with 7 and from 2 MB to the end with 9 leaves only part 2, the 1 to 2 MB span, to be
        // fetched.
        onDisk.AsSpan(0, 1024 * 1024).Fill(7);
        onDisk.AsSpan(2 * 1024 * 1024, seeded.Length - 2 * 1024 * 1024).Fill(9);
        await File.WriteAllBytesAsync(path, onDisk);
        var downloader = host.Host.Services.GetRequiredService<ICiDownloader>();
        var download = downloader.CreateFileDownload(new DownloadFileRequest
        {
            Address = $"{stubs.Environment["CI_API_BASE_URL"]}/download/{large["id"]}",
            FolderPath = folder,
            FileName = "large.bin",
            FileSize = seeded.Length
        });
        var written = new List<DownloadFilePartDto>();
        // The handler locks the list because progress events may be raised off the test thread.
        download.DownloadProgress += (_, e) => { lock (written) { written.AddRange(e.DownloadedParts); } };

        // Parts 1 and 3 are declared already written. Both tokens are None, so nothing cancels the
        // resume.
        await download.ResumeAsync([1, 3], CancellationToken.None, CancellationToken.None);

        var result = await File.ReadAllBytesAsync(path);
        // Part 2 now holds the seeded bytes, while part 1 still holds the 7-filled bytes, so it
        // was not fetched again.
        Assert.Equal(seeded.AsSpan(1024 * 1024, 1024 * 1024).ToArray(), result.AsSpan(1024 * 1024, 1024 * 1024).ToArray());
        Assert.Equal(onDisk.AsSpan(0, 1024 * 1024).ToArray(), result.AsSpan(0, 1024 * 1024).ToArray());
        // Exactly one part is reported: part 2, covering the inclusive byte range 1048576 to
        // 2097151.
        var part = Assert.Single(written);
        Assert.Equal((2, 1024 * 1024L, 2 * 1024 * 1024L - 1), (part.PartNumber, part.Start, part.End));
        Assert.Equal(DownloadStatus.Completed, download.Status);
    }

    private static JObject Node(JObject store, string name) =>
        store["nodes"]!.Cast<JObject>().First(node => (string?)node["name"] == name);

    /// <summary>
    /// Each node becomes one batch item with an empty Path and is typed Folder or Asset by its
    /// isFolder flag. The method is public so that other test classes can start downloads too.
    /// </summary>
    public static async Task<long> DownloadAsync(IpcProcess server, string destination, bool overrideExisting, params JObject[] nodes)
    {
        var reply = await server.RequestAsync("CreateBatchTransferCommand", new
        {
            Direction = "Download",
            CiSpaceId = "workspace-io",
            IsCatalog = false,
            DestinationFolder = destination,
            OverrideExistingFiles = overrideExisting,
            Items = nodes.Select(node => new
            {
                Id = (string?)node["id"],
                Name = (string?)node["name"],
                ParentFolderId = (string?)node["parentId"],
                Path = "",
                Type = (bool)node["isFolder"]! ? "Folder" : "Asset",
                Direction = "Download",
                Size = (long)node["size"]!,
                CiMd5Checksum = (string?)node["md5Checksum"]
            })
        });
        Assert.Equal(200, (int)reply["StatusCode"]!);
        var page = Content(await server.RequestAsync("GetBatchTransfersQuery", new { Status = Array.Empty<string>(), PageNumber = 1, PageSize = 50 }));
        // Returns the highest id on the first page of up to 50 batches and takes it as the batch
        // just created.
        return page["Items"]!.Max(batch => (long)batch["Id"]!);
    }
}
