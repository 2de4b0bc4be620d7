/*
 * Drives a running program through its IPC requests after signing in against the stub service. The
 * tests check that sign-in stores the user and that the queries answer from it. They check that an
 * expired, revoked token makes the program ask the front end for credentials and then finish the
 * pending request. They also check that the utility requests answer.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// Sign-in, tokens, settings, application state and the small utilities, against the stand-ins.
/// </summary>
public class SignInTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    /// <summary>
    /// Content holds a JSON string, so it is parsed a second time to reach the payload.
    /// </summary>
    private static JToken Content(JObject message) => JToken.Parse((string)message["Content"]!);

    [Fact]
    public async Task SignInStoresTheUserAndTheQueriesAnswerFromTheDatabase()
    {
        await using var server = await stubs.StartProgramAsync();

        // An empty access token is rejected with 400 before any user is stored.
        var empty = await server.RequestAsync("ConfigureAppCommand", new { CiAccessToken = "", CiRefreshToken = "r", TokenExpiresInSeconds = 60 });
        Assert.Equal(400, (int)empty["StatusCode"]!);

        var user = Content(await StubsFixture.SignInAsync(server));
        Assert.Equal("user-1", (string?)user["CiUserId"]);
        var userId = (long)user["Id"]!;

        var configuration = Content(await server.RequestAsync("GetCurrentAppConfigurationQuery", new { }));
        Assert.Equal(userId, (long)configuration["CurrentUser"]!["Id"]!);
        var byId = await server.RequestAsync("GetUserByIdQuery", new { Id = userId });
        Assert.Equal("user-1", (string?)Content(byId)["CiUserId"]);
        var unknown = await server.RequestAsync("GetUserByIdQuery", new { Id = 999 });
        Assert.Equal(404, (int)unknown["StatusCode"]!);
        // The email comes back lowercased, so the user is stored with a normalized address.
        var created = Content(await server.RequestAsync("GetOrCreateUserQuery",
            new { CiUserId = "user-2", Name = "Other", FirstName = "O", Email = "Other@Example.com" }));
        Assert.Equal("other@example.com", (string?)created["Email"]);
    }

    [Fact]
    public async Task A401IsAnsweredWithATokenFromTheFrontEnd()
    {
        await using var server = await stubs.StartProgramAsync();
        // An expiry of 0 seconds means the token is already out of date when it is used.
        await StubsFixture.SignInAsync(server, "expiring-token", expiresInSeconds: 0);
        // Revoking it at the stub API makes the next remote call with it fail with 401.
        await stubs.AdminAsync("revoke", new { name = "expiring-token" });

        // Sent without waiting, because its reply can only come after the credentials exchange
        // below.
        server.Send("resolve", "ResolveServerPathCommand", new { CiSpaceId = "workspace-io", IsCatalog = false, CiFolderId = "" });
        // The program reacts to the 401 by sending a GetCredentials application event to the front
        // end.
        await server.WaitForAsync(m => (string?)m["Type"] == "application-event"
            && (string?)Content(m)["Type"] == "GetCredentials", TimeSpan.FromSeconds(30));
        // Answering with fresh tokens lets the blocked resolve retry and complete.
        var refreshed = await server.RequestAsync("RefreshTokensCommand",
            new { AccessToken = "fresh-token", RefreshToken = "refresh-2", TokenExpiresInSeconds = 3600 });
        Assert.Equal(200, (int)refreshed["StatusCode"]!);

        var resolved = await server.WaitForAsync(m => (string?)m["Id"] == "resolve", TimeSpan.FromSeconds(30));
        Assert.Equal("Io Workspace", (string?)Content(resolved));

        server.Send("credentials", "GetCredentialsRequest", new { });
        // The predicate ignores its argument and counts every message, so it waits for the second
        // GetCredentials event, the one raised by the request just sent.
        await server.WaitForAsync(_ => server.Messages.Count(m => (string?)m["Type"] == "application-event"
            && (string?)Content(m)["Type"] == "GetCredentials") == 2, TimeSpan.FromSeconds(30));
        // This answers the pending credentials request, whose reply then carries this access
        // token.
        await server.RequestAsync("SetNewLoginCredentialsRequest", new { AccessToken = "login-token" });
        var credentials = await server.WaitForAsync(m => (string?)m["Id"] == "credentials", TimeSpan.FromSeconds(30));
        Assert.Equal("login-token", (string?)Content(credentials)["AccessToken"]);
    }

    [Fact]
    public async Task UtilitiesAnswer()
    {
        await using var server = await stubs.StartProgramAsync();
        await StubsFixture.SignInAsync(server);

        var state = Content(await server.RequestAsync("GetApplicationStateQuery", new { }));
        // With no batches created, the count starts at 0.
        Assert.Equal(0, (int)state["InProgressBatchCount"]!);

        var file = Path.Combine(server.DataPath, "hash-me.bin");
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        await File.WriteAllBytesAsync(file, bytes);
        var md5 = Content(await server.RequestAsync("GetMd5ChecksumRequest", new { FilePath = file }));
        // The checksum is compared as lowercase hex of the MD5 of the 100,000 random bytes.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(bytes)), (string?)md5["Md5Checksum"]);

        var zip = Path.Combine(server.DataPath, "logs.zip");
        var exported = Content(await server.RequestAsync("ExportLogsCommand", new { DestinationPath = zip }));
        Assert.Equal(zip, (string?)exported["FilePath"]);
        using (var archive = ZipFile.OpenRead(zip))
        {
            // The export must contain the program's log file at the archive root.
            Assert.Contains(archive.Entries, entry => entry.FullName == "ci-transfer.log");
        }

        var concurrency = await server.RequestAsync("SetTransferConcurrencyCommand", new { MaxConcurrentDownloads = 2, MaxConcurrentUploads = 3 });
        Assert.Equal(200, (int)concurrency["StatusCode"]!);
    }
}
