/*
 * Runs the built IpcServer as a child dotnet process and speaks its line protocol over redirected
 * standard streams. Output lines arrive on a background reader through OnLine. OnLine keeps every
 * line, parses each one that ends in the end marker into a JSON message, and releases a semaphore.
 * WaitForAsync rescans the whole queue whenever the semaphore fires or half a second passes;
 * messages are never removed, so many waits can match the same one. With a hex key, messages in
 * both directions are AES-CBC encrypted and sent as base64 of the IV followed by the ciphertext.
 * Disposal asks the program to terminate and kills the process tree if it does not exit in time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IpcServer.Tests;

/// <summary>
/// The built IpcServer started as the front end starts it: requests go in as lines on standard
/// input, and every line it writes to standard output is kept and parsed.
/// </summary>
public sealed class IpcProcess : IAsyncDisposable
{
    public const string EndMarker = "@@END_MESSAGE@@";
    private readonly Process _process;
    private readonly byte[]? _key;
    private readonly ConcurrentQueue<JObject> _messages = new();
    /// <summary>
    /// Released once per output line and once at end of output. Waiters use it only as a wake-up
    /// signal, not as a count of messages.
    /// </summary>
    private readonly SemaphoreSlim _arrived = new(0);
    private readonly StringBuilder _stderr = new();

    public string DataPath { get; }
    public string LogsPath { get; }
    public ConcurrentQueue<string> StdoutLines { get; } = new();

    private IpcProcess(string dataPath, string logsPath, IDictionary<string, string?> environment, string? hexKey)
    {
        DataPath = dataPath;
        LogsPath = logsPath;
        // A null key means messages travel as plain JSON.
        _key = hexKey == null ? null : Convert.FromHexString(hexKey);
        var info = new ProcessStartInfo("dotnet", [ServerPath()])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8
        };
        info.Environment["APP_USER_DATA_PATH"] = dataPath;
        info.Environment["APP_LOGS_PATH"] = logsPath;
        info.Environment["DOTNET_ENVIRONMENT"] = "Development";
        // Caller entries are applied last, so they can override the three variables set above.
        foreach (var (name, value) in environment)
        {
            info.Environment[name] = value;
        }

        _process = Process.Start(info)!;
        // Reading starts only after both handlers are attached, so no early line is lost.
        _process.OutputDataReceived += (_, e) => OnLine(e.Data);
        _process.ErrorDataReceived += (_, e) => _stderr.Append(e.Data).Append('\n');
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public static async Task<IpcProcess> StartAsync(IDictionary<string, string?>? environment = null,
        string? dataPath = null, string? hexKey = null)
    {
        dataPath ??= Directory.CreateTempSubdirectory("ipc-data-").FullName;
        var logsPath = Path.Combine(dataPath, "logs");
        var process = new IpcProcess(dataPath, logsPath, environment ?? new Dictionary<string, string?>(), hexKey);
        // The process counts as started only once it has printed a SYSTEM-START message.
        await process.WaitForAsync(m => (string?)m["Type"] == "SYSTEM-START", TimeSpan.FromSeconds(60));
        return process;
    }

    public bool HasExited => _process.HasExited;

    public void SendLine(string line) => _process.StandardInput.WriteLine(line);

    public void Send(string id, string type, object? content)
    {
        var json = JsonConvert.SerializeObject(new
        {
            Id = id,
            Type = type,
            Content = content == null ? null : content as string ?? JsonConvert.SerializeObject(content)
        });
        SendLine(_key == null ? json : Encrypt(json));
    }

    /// <summary>
    /// Sends a request and returns its reply, the message with the same id.
    /// </summary>
    public async Task<JObject> RequestAsync(string type, object? content = null, TimeSpan? timeout = null)
    {
        var id = Guid.NewGuid().ToString();
        Send(id, type, content);
        // The reply is matched by the fresh GUID id. The default wait is 30 seconds.
        return await WaitForAsync(m => (string?)m["Id"] == id, timeout ?? TimeSpan.FromSeconds(30));
    }

    public async Task<JObject> WaitForAsync(Func<JObject, bool> predicate, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var found = _messages.FirstOrDefault(predicate);
            if (found != null)
            {
                return found;
            }

            var left = deadline - DateTime.UtcNow;
            // After the process exits, one more 200 ms wait lets a final line arrive. If none
            // does, the wait fails early instead of running to the deadline.
            if (left <= TimeSpan.Zero || (_process.HasExited && !await _arrived.WaitAsync(200)))
            {
                throw new TimeoutException("No matching message. Seen:\n" + string.Join("\n", _messages) + "\nStandard error:\n" + _stderr);
            }

            // Sleeps for at most 500 ms or the time left, whichever is shorter, so the deadline is
            // checked at least twice a second.
            await _arrived.WaitAsync(left < TimeSpan.FromMilliseconds(500) ? left : TimeSpan.FromMilliseconds(500));
        }
    }

    public IReadOnlyList<JObject> Messages => _messages.ToList();

    public async Task<int> WaitForExitAsync(TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        await _process.WaitForExitAsync(cancellation.Token);
        return _process.ExitCode;
    }

    public void CloseInput() => _process.StandardInput.Close();

    /// <summary>
    /// The command lines of the processes that the program started (a thread or child that ends while they are read counts as none).
    /// </summary>
    public List<string> ChildCommandLines() => Directory.GetDirectories($"/proc/{_process.Id}/task")
        .SelectMany(task => ReadProcFile(Path.Combine(task, "children")).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        .Select(child => ReadProcFile($"/proc/{child}/cmdline").Replace('\0', ' ').Trim())
        .ToList();

    /// <summary>
    /// An IOException becomes an empty string, which yields no child ids or an empty command line.
    /// </summary>
    private static string ReadProcFile(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            return "";
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            try
            {
                // TERMINATE is written as a raw line and is never encrypted, even when a key is
                // set.
                SendLine("TERMINATE");
                await WaitForExitAsync(TimeSpan.FromSeconds(20));
            }
            catch (Exception)
            {
                // Any failure, including the cancellation after 20 seconds, kills the whole
                // process tree.
                _process.Kill(true);
            }
        }

        _process.Dispose();
    }

    private void OnLine(string? line)
    {
        // A null line marks the end of output; releasing the semaphore still wakes a waiter so it
        // can notice the exit.
        if (line == null)
        {
            _arrived.Release();
            return;
        }

        StdoutLines.Enqueue(line);
        // Lines without the marker are kept only in StdoutLines.
        if (line.EndsWith(EndMarker))
        {
            var body = line[..^EndMarker.Length];
            _messages.Enqueue(JObject.Parse(_key == null ? body : Decrypt(body)));
        }

        _arrived.Release();
    }

    public string Encrypt(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = _key!;
        // A fresh random IV per message is placed before the ciphertext.
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }

    private string Decrypt(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        using var aes = Aes.Create();
        aes.Key = _key!;
        // The first 16 bytes, one AES block, are the IV, and the rest is the ciphertext.
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
    }

    public static string RepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until the directory containing CiTransfer.sln is found.
        while (!File.Exists(Path.Combine(directory!.FullName, "CiTransfer.sln")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }

    private static string ServerPath()
    {
        // The test runs from tests/IpcServer.Tests/bin/<Configuration>/<framework>/.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // Reuses the test build's configuration name to locate the server DLL.
        return Path.Combine(RepoRoot(), "IpcServer", "bin", configuration, "net10.0", "IpcServer.dll");
    }
}
