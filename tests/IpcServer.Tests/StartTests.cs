/*
 * Runs the program as a separate process over the line-based IPC channel and checks what the front
 * end sees. The tests cover startup with database migration and a restart over the same data path,
 * and the system messages with error replies for bad input. They also cover the echo reply with
 * its event, termination on a blank line or closed input, encryption in Production and the local
 * status HTTP API with its discovery file. None of them start the stub service.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// The program's start, its IPC core, logs and local status API, as the front end sees them.
/// </summary>
public class StartTests
{
    /// <summary>
    /// Here the payload must be a JSON object; JObject.Parse throws otherwise.
    /// </summary>
    private static JObject Content(JObject message) => JObject.Parse((string)message["Content"]!);

    [Fact]
    public async Task StartsMigratesTheDatabaseLogsToFilesAndStartsAgain()
    {
        string dataPath;
        await using (var server = await IpcProcess.StartAsync())
        {
            dataPath = server.DataPath;
            // TERMINATE asks for an orderly shutdown, which is acknowledged with SYSTEM-TERMINATED
            // before the process exits with code 0.
            server.SendLine("TERMINATE");
            await server.WaitForAsync(m => (string?)m["Type"] == "SYSTEM-TERMINATED", TimeSpan.FromSeconds(30));
            Assert.Equal(0, await server.WaitForExitAsync(TimeSpan.FromSeconds(30)));
            // Every stdout line must carry the end marker, which the reading side relies on to
            // split messages.
            Assert.All(server.StdoutLines, line => Assert.EndsWith(IpcProcess.EndMarker, line));
            // The log file is written under LogsPath and records the database startup.
            Assert.Contains("Database initialized.", File.ReadAllText(Path.Combine(server.LogsPath, "ci-transfer.log")));
        }

        // Pooling is off so no pooled connection keeps the database file open after this block.
        await using (var connection = new SqliteConnection($"Data Source={Path.Combine(dataPath, "CiTransfer.db")};Pooling=False"))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
            var tables = new List<string>();
            await using (var reader = await command.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    tables.Add(reader.GetString(0));
                }
            }

            // Superset passes when the tables found include every listed name, so extra tables are
            // allowed.
            Assert.Superset(new HashSet<string>
            {
                "Users", "AppConfigurations", "BatchTransfers", "BatchItems", "CompletedParts", "WatchFolders",
                "WatchDirectories", "WatchFiles", "LocalFsEvents", "CiEvents", "WatchAuditEntries"
            }, tables.ToHashSet());
        }

        // A second start over the same data path finds an existing database and must still come up
        // healthy.
        await using var again = await IpcProcess.StartAsync(dataPath: dataPath);
        var reply = await again.RequestAsync("SYSTEM-HEALTH_CHECK");
        Assert.Equal(200, (int)reply["StatusCode"]!);
    }

    [Fact]
    public async Task AnswersSystemMessagesAndReportsBadRequests()
    {
        await using var server = await IpcProcess.StartAsync();

        var health = await server.RequestAsync("SYSTEM-HEALTH_CHECK");
        Assert.Equal(200, (int)health["StatusCode"]!);
        Assert.Equal("I'm alive!", (string?)Content(health)["message"]);

        var wakeUp = await server.RequestAsync("SYSTEM-WAKE_UP");
        Assert.Equal("SYSTEM-AWAKE", (string?)wakeUp["Type"]);

        // Only known SYSTEM- messages are answered; any other one gets 500, like an unknown
        // request type.
        var unknownSystem = await server.RequestAsync("SYSTEM-NOTHING");
        Assert.Equal(500, (int)unknownSystem["StatusCode"]!);

        var unknownRequest = await server.RequestAsync("NoSuchRequest", new { });
        Assert.Equal(500, (int)unknownRequest["StatusCode"]!);

        // A line that is not JSON has no readable id, so the error reply carries a fixed Id
        // instead.
        server.SendLine("this is not json");
        var error = await server.WaitForAsync(m => (string?)m["Type"] == "ipc-unknown-error", TimeSpan.FromSeconds(30));
        Assert.Equal("unknown request id", (string?)error["Id"]);
    }

    [Fact]
    public async Task EchoRepliesAndItsEventReachesStandardOutput()
    {
        await using var server = await IpcProcess.StartAsync();

        var reply = await server.RequestAsync("EchoTestRequest", new { Message = "hello" });

        Assert.Equal("hello", (string?)Content(reply)["Message"]);
        // Besides the reply, the echo raises an application event whose message is prefixed.
        var echoEvent = await server.WaitForAsync(m => (string?)m["Type"] == "application-event"
            && (string?)Content(m)["Type"] == "echo-event", TimeSpan.FromSeconds(30));
        Assert.Equal("Echo Event: hello", (string?)Content(echoEvent)["Message"]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ABlankLineOrAClosedInputTerminates(bool closeInput)
    {
        await using var server = await IpcProcess.StartAsync();

        if (closeInput)
        {
            server.CloseInput();
        }
        else
        {
            // A line of only spaces counts as blank and ends the program like a closed input.
            server.SendLine("   ");
        }

        await server.WaitForAsync(m => (string?)m["Type"] == "SYSTEM-TERMINATED", TimeSpan.FromSeconds(30));
        Assert.Equal(0, await server.WaitForExitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task ProductionEncryptsRequestsAndReplies()
    {
        // The 32 random bytes are hex-encoded and given both to the program and to IpcProcess, so
        // the test side can read the encrypted replies.
        var key = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        await using var server = await IpcProcess.StartAsync(new Dictionary<string, string?>
        {
            ["DOTNET_ENVIRONMENT"] = "Production",
            ["SYMMETRIC_KEY"] = key
        }, hexKey: key);

        var reply = await server.RequestAsync("EchoTestRequest", new { Message = "secret" });

        Assert.Equal("secret", (string?)Content(reply)["Message"]);
        // No stdout line contains the plaintext, so both directions are encrypted on the wire.
        Assert.DoesNotContain(server.StdoutLines, line => line.Contains("secret"));
    }

    [Fact]
    public async Task LocalApiAnswersItsRoutesAndRemovesItsDiscoveryFile()
    {
        // Binding to port 0 lets the system pick a free port, which is read and released for the
        // program to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await using var server = await IpcProcess.StartAsync(new Dictionary<string, string?>
        {
            ["CI_TRANSFER_LOCAL_API_PORT"] = port.ToString(),
            ["CI_TRANSFER_LOCAL_API_ALLOWED_ORIGINS"] = "http://front.end"
        });
        // The program writes its base URL to this file in the data path so clients can find the
        // API.
        var discoveryFile = Path.Combine(server.DataPath, "local-transfer-status-api.json");
        var baseUrl = (string)JObject.Parse(File.ReadAllText(discoveryFile))["baseUrl"]!;
        Assert.Equal($"http://127.0.0.1:{port}", baseUrl);
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };

        using var request = new HttpRequestMessage(HttpMethod.Get, "/transfers?pageSize=500&status=Completed");
        // With an allowed Origin, the response echoes it in Access-Control-Allow-Origin.
        request.Headers.Add("Origin", "http://front.end");
        using var page = await http.SendAsync(request);
        var pageBody = JObject.Parse(await page.Content.ReadAsStringAsync());
        Assert.Equal("http://front.end", page.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Empty((JArray)pageBody["items"]!);
        // With no pageNumber in the query, the first page is returned.
        Assert.Equal(1, (int)pageBody["pageNumber"]!);
        // Repeated keys such as ids=a1&ids=a2 pass several values to one parameter.
        var byAssets = JObject.Parse(await http.GetStringAsync("/transfers/assets?ids=a1&ids=a2"));
        Assert.Empty((JArray)byAssets["items"]!);
        var byContents = JObject.Parse(await http.GetStringAsync("/transfers/contents?assetIds=a1&folderIds=f1"));
        Assert.Empty((JArray)byContents["items"]!);

        server.SendLine("TERMINATE");
        await server.WaitForExitAsync(TimeSpan.FromSeconds(30));
        // The discovery file is deleted on shutdown, so a stale base URL is not left behind.
        Assert.False(File.Exists(discoveryFile));
    }
}
