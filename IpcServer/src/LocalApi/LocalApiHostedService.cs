/*
 * Runs a second, loopback-only web host next to the parent application. It tries each candidate
 * port in order until one binds, then writes the chosen base URL to a discovery file. Start, stop
 * and dispose share the built host and the path of the file actually written. Stop and dispose
 * both delete that file first, and both cope with a host that never started. Service registration
 * and the request pipeline come from LocalTransferStatusApi, which also receives the parent scope
 * factory and the options.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IpcServer.LocalApi;

public sealed class LocalApiHostedService : IHostedService, IAsyncDisposable
{
    private readonly LocalApiOptions _options;
    private readonly IServiceScopeFactory _parentScopeFactory;
    private readonly ILogger<LocalApiHostedService> _logger;
    /// <summary>
    /// Set only after a host has started, so null means there is nothing to stop or dispose.
    /// </summary>
    private IHost? _webHost;
    /// <summary>
    /// Holds the discovery path only after a successful write, so deletion only targets a file this
    /// instance wrote.
    /// </summary>
    private string? _discoveryFilePath;

    public LocalApiHostedService(LocalApiOptions options, IServiceScopeFactory parentScopeFactory, ILogger<LocalApiHostedService> logger)
    {
        _options = options;
        _parentScopeFactory = parentScopeFactory;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("Local transfer status HTTP server is disabled because APP_USER_DATA_PATH and CI_TRANSFER_LOCAL_API_PORT are not configured.");
            return;
        }

        if (!string.IsNullOrWhiteSpace(_options.InvalidConfiguredPort))
        {
            _logger.LogWarning("Ignoring invalid local transfer status API port '{Port}'. Using default candidate ports.", _options.InvalidConfiguredPort);
        }

        // Ports are tried in list order and the first one that binds wins. For example, a
        // configured port 5000 gives the order 5000, then 40739 through 40748.
        foreach (var port in _options.CandidatePorts)
        {
            var webHost = CreateWebHost(port);
            try
            {
                await webHost.StartAsync(cancellationToken);
                _webHost = webHost;
                var baseUrl = $"http://127.0.0.1:{port}";
                _logger.LogInformation("Local transfer status HTTP server listening on {BaseUrl}.", baseUrl);
                WriteDiscoveryFile(baseUrl);
                return;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Failed to start local transfer status HTTP server on 127.0.0.1:{Port}.", port);
                webHost.Dispose();
            }
        }

        _logger.LogWarning("Local transfer status HTTP server is disabled because none of the candidate ports could be opened. Candidate ports: {Ports}.", string.Join(", ", _options.CandidatePorts));
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The file is deleted before the host stops, so the URL stops being advertised first. When
        // no file was written the path is null and this does nothing.
        DeleteDiscoveryFile();

        if (_webHost == null)
        {
            return;
        }

        try
        {
            await _webHost.StopAsync(cancellationToken);
        }
        finally
        {
            // Disposing and clearing in finally runs even if StopAsync throws or is cancelled, so
            // a later DisposeAsync finds null and skips the host.
            _webHost.Dispose();
            _webHost = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        DeleteDiscoveryFile();

        // Async disposal is used when the host supports it, with synchronous Dispose as the
        // fallback.
        if (_webHost is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync();
        }
        else
        {
            _webHost?.Dispose();
        }
    }

    private IHost CreateWebHost(int port)
    {
        return new HostBuilder()
            .ConfigureLogging(logging =>
            {
                // Removing the providers stops the inner host from logging through its own default
                // providers.
                logging.ClearProviders();
            })
            .ConfigureWebHost(webBuilder =>
            {
                webBuilder.UseKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, port));
                webBuilder.ConfigureServices(services =>
                    LocalTransferStatusApi.AddLocalTransferStatusApiWebServices(services, _options));
                webBuilder.Configure(app => LocalTransferStatusApi.UseLocalTransferStatusApi(app, _parentScopeFactory, _options));
            })
            .Build();
    }

    private void WriteDiscoveryFile(string baseUrl)
    {
        // Without a user data path no discovery file is written, but the server keeps running.
        if (string.IsNullOrWhiteSpace(_options.DiscoveryFilePath))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_options.DiscoveryFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The JSON holds a schema version, the bound URL, the start time and the full
            // candidate list, using the API's shared serializer options.
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                version = 1,
                baseUrl,
                startedAtUtc = DateTime.UtcNow,
                candidatePorts = _options.CandidatePorts
            }, LocalTransferStatusApi.JsonOptions);
            File.WriteAllText(_options.DiscoveryFilePath, json, System.Text.Encoding.UTF8);
            _discoveryFilePath = _options.DiscoveryFilePath;
        }
        catch (Exception ex)
        {
            // A failed write is only logged and does not stop the already running server.
            _logger.LogWarning(ex, "Failed to write local transfer status API discovery file at {Path}.", _options.DiscoveryFilePath);
        }
    }

    private void DeleteDiscoveryFile()
    {
        if (string.IsNullOrWhiteSpace(_discoveryFilePath))
        {
            return;
        }

        try
        {
            File.Delete(_discoveryFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to delete local transfer status API discovery file at {Path}.", _discoveryFilePath);
        }
        finally
        {
            // Clearing the path in finally means deletion is tried at most once, even when it
            // fails.
            _discoveryFilePath = null;
        }
    }
}
