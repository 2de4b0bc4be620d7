/*
 * Starts the stub remote service once for each test class that uses it and starts programs
 * configured against it. The constructor runs the start script and turns its export lines into an
 * environment dictionary. It also puts the stubs' caffeinate directory first on PATH.
 * StartProgramAsync merges that dictionary with any overrides, and the helper methods call the
 * stub's admin and space routes. Dispose runs the stop script with the same work directory.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// The stand-ins of the remote service, started as the README starts them, and the program started
/// against them.
/// </summary>
public sealed class StubsFixture : IDisposable
{
    /// <summary>
    /// Unique per fixture, so stop-stubs.sh acts only on the stubs this fixture started.
    /// </summary>
    private readonly string _workDirectory = Directory.CreateTempSubdirectory("ci-stubs-").FullName;

    public StubsFixture()
    {
        // SeedFolder's initializer runs before this constructor body, so the folder already exists
        // when the script receives it.
        var lines = Run("start-stubs.sh", _workDirectory, SeedFolder).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines.Where(line => line.StartsWith("export ")))
        {
            // "export " is 7 characters; the value is everything after the first '=', so "export
            // A=b=c" gives name A and value "b=c".
            var (name, value) = (line[7..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
            Environment[name] = value;
        }

        // Programs in the stubs' caffeinate directory shadow any of the same name for every
        // program started from this fixture.
        Environment["PATH"] = $"{Path.Combine(StubsDirectory, "caffeinate")}:{System.Environment.GetEnvironmentVariable("PATH")}";
        // The script must export CI_API_BASE_URL; otherwise the indexer throws
        // KeyNotFoundException.
        Api = new HttpClient { BaseAddress = new Uri(Environment["CI_API_BASE_URL"]!) };
    }

    public Dictionary<string, string?> Environment { get; } = [];

    public HttpClient Api { get; }

    /// <summary>
    /// Seeded at start as a folder of the same name at the root of workspace-io.
    /// </summary>
    public string SeedFolder { get; } = CreateSeed();

    public Task<IpcProcess> StartProgramAsync(IDictionary<string, string?>? environment = null)
    {
        // Copied so overrides for one program never change the shared dictionary; later keys
        // replace earlier ones.
        var all = new Dictionary<string, string?>(Environment);
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>())
        {
            all[name] = value;
        }

        return IpcProcess.StartAsync(all);
    }

    public static async Task<JObject> SignInAsync(IpcProcess server, string token = "token-1", int expiresInSeconds = 3600)
    {
        var reply = await server.RequestAsync("ConfigureAppCommand", new
        {
            CiAccessToken = token,
            CiRefreshToken = "refresh-1",
            TokenExpiresInSeconds = expiresInSeconds
        });
        Assert.Equal(200, (int)reply["StatusCode"]!);
        return reply;
    }

    public async Task<JToken> AdminAsync(string route, object body)
    {
        // The body is parsed whatever the status code, so callers see the stub's reply as it is.
        using var response = await Api.PostAsync($"/admin/{route}", System.Net.Http.Json.JsonContent.Create(body));
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    public async Task<JObject> StoreAsync() => JObject.Parse(await Api.GetStringAsync("/admin/store"));

    public async Task<string> SpaceRootAsync(string route)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        // The stub expects a bearer token; its value is not otherwise used by these tests.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "test");
        using var response = await Api.SendAsync(request);
        return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["rootFolderId"]!;
    }

    public void Dispose()
    {
        Run("stop-stubs.sh", _workDirectory);
        Api.Dispose();
    }

    private static string StubsDirectory => Path.Combine(IpcProcess.RepoRoot(), "stubs");

    private static string Run(string script, params string[] arguments)
    {
        var info = new ProcessStartInfo("bash", [Path.Combine(StubsDirectory, script), .. arguments])
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        // Takes the folder above the test output directory, so bin/Debug/<framework> gives Debug.
        info.Environment["CONFIGURATION"] = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        using var process = Process.Start(info)!;
        // Stdout is read to the end before WaitForExit, so a full pipe cannot block the script.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static string CreateSeed()
    {
        // The folder is named Seeded inside a unique temp directory, so each fixture seeds its own
        // copy.
        var root = Path.Combine(Directory.CreateTempSubdirectory("ci-seed-").FullName, "Seeded");
        Directory.CreateDirectory(Path.Combine(root, "Inner"));
        File.WriteAllText(Path.Combine(root, "small.txt"), "small seeded file");
        File.WriteAllBytes(Path.Combine(root, "Inner", "large.bin"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(2_500_000));
        return root;
    }
}
