using System.Net;
using Common;
using Common.Http;
using Downloader.Models;
using Downloader.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Polly;
using Polly.Registry;
using Polly.Retry;
using Polly.CircuitBreaker;

namespace Downloader;

/// <summary>
/// Represents the configuration settings for the downloader.
/// </summary>
public class DownloaderConfiguration
{
    /// <summary>
    /// Gets or sets the number of concurrent connections to use for downloading.
    /// </summary>
    public int ConcurrentConnections { get; set; } = 4;

    /// <summary>
    /// Gets or sets a value indicating whether to automatically adjust the number of concurrent connections.
    /// </summary>
    public bool AutoAdjustConnections { get; set; } = true;

    /// <summary>
    /// Gets or sets the size of each chunk for downloading.
    /// </summary>
    public long ChunkSize { get; set; } = 1024 * 1024;

    /// <summary>
    /// Gets or sets the size of each block in the buffer.
    /// </summary>
    public int BufferBlockSize { get; set; } = 8192;

    /// <summary>
    /// Gets or sets the maximum number of bytes that can be downloaded per second.
    /// </summary>
    public long MaxBytesPerSecond { get; set; } = long.MaxValue;

    /// <summary>
    /// Gets or sets the maximum memory budget for chunk buffering across all transfers.
    /// </summary>
    public long MaxMemoryBufferSize { get; set; } = 1024L * 1024L * 1024L;
}

/// <summary>
/// Provides functionality for downloading files with support for concurrency, bandwidth management, and retry resilience.
/// </summary>
public class CiDownloader : ICiDownloader
{
    /// <summary>
    /// The maximum number of concurrent connections allowed by the downloader.
    /// This value defines the upper limit for simultaneous downloads managed by the internal task pool.
    /// </summary>
    public const int MaxConnections = 300;

    private readonly HttpClient _httpClient;

    private DownloaderConfiguration _configuration = null!;
    private readonly ResiliencePipelineProvider<string> _retryProvider = null!;
    private readonly ITaskPool _taskPool = null!;
    private readonly IDownloadOptimizerBandit _optimizerBandit = null!;
    private readonly IBandwidth _globalBandwidth = null!;
    private readonly IMemoryBudget _memoryBudget = null!;
    private readonly ILogger<CiDownloader> _logger;

    /// <inheritdoc />
    public CiDownloader(DownloaderConfiguration config, ILoggerFactory loggerFactory)
        : this()
    {
        _logger = loggerFactory.CreateLogger<CiDownloader>();
        SetConfiguration(config, CancellationToken.None);

        _retryProvider = new ResiliencePipelineRegistry<string>(new ResiliencePipelineRegistryOptions<string>
        {
            BuilderFactory = static () => new ResiliencePipelineBuilder()
        });
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CiDownloader"/> class with a default configuration.
    /// </summary>
    public CiDownloader()
    {
        var primaryHandler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = MaxConnections,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        _httpClient = new HttpClient(primaryHandler)
        {
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
            Timeout = Timeout.InfiniteTimeSpan
        };
        _logger = NullLogger<CiDownloader>.Instance;

        _taskPool = new TaskPool(MaxConnections, MaxConnections);
        _optimizerBandit = new DownloadOptimizerBandit();
        _globalBandwidth = new Bandwidth();
        _memoryBudget = new MemoryBudget(512L * 1024L * 1024L);

        _configuration = new DownloaderConfiguration();

        _retryProvider = new ResiliencePipelineRegistry<string>(new ResiliencePipelineRegistryOptions<string>
        {
            BuilderFactory = static () => new ResiliencePipelineBuilder()
        });

        SetParameters(_configuration);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CiDownloader"/> class using an injected HTTP client.
    /// </summary>
    /// <param name="configuration">The download configuration.</param>
    /// <param name="clientFactory">The HTTP client factory.</param>
    /// <param name="logger">Logger instance.</param>
    internal CiDownloader(DownloaderConfiguration configuration, ResiliencePipelineProvider<string> retryProvider, IHttpClientFactory clientFactory, ITaskPool taskPool, IDownloadOptimizerBandit optimizerBandit, IBandwidth globalBandwidth, IMemoryBudget memoryBudget, ILogger<CiDownloader> logger)
    {
        if (logger.IsEnabled(LogLevel.Debug))
            logger.LogDebug("CiDownloader instantiated with injected HttpClient.");
        _httpClient = clientFactory.CreateClient("CiDownloader");
        _logger = logger;
        _configuration = configuration;
        _retryProvider = retryProvider;
        _taskPool = taskPool;
        _globalBandwidth = globalBandwidth;
        _optimizerBandit = optimizerBandit;
        _memoryBudget = memoryBudget;

        SetParameters(_configuration);
    }

    /// <inheritdoc />
    public IDownload CreateFileDownload(DownloadFileRequest request)
    {
        var url = request.Address;
        IDownload download = new Download(_httpClient, _taskPool, _globalBandwidth, _retryProvider, _optimizerBandit, _configuration.MaxMemoryBufferSize, _memoryBudget, _logger)
        {
            DownloadId = request.DownloadId,
            Address = url,
            FolderPath = request.FolderPath,
            FileName = request.FileName,
            FileSize = request.FileSize,
            ChunkSize = _configuration.ChunkSize,
            BufferBlockSize = _configuration.BufferBlockSize,
            OverrideExistingFile = request.OverrideExistingFile
        };

        return download;
    }

    /// <inheritdoc />
    public void SetConfiguration(DownloaderConfiguration configuration, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Applying new configuration: {@Configuration}", configuration);
        SetParameters(configuration);
        _taskPool.SetTargetConnections(configuration.ConcurrentConnections);
    }

    /// <summary>
    /// Applies the specified configuration settings to the downloader.
    /// </summary>
    /// <param name="configuration">The configuration settings to apply.</param>
    private void SetParameters(DownloaderConfiguration configuration)
    {
        _configuration = configuration;

        if (configuration.ConcurrentConnections <= 0)
        {
            configuration.ConcurrentConnections = 4;
        }

        if (configuration.ConcurrentConnections < 0)
        {
            throw new InvalidOperationException("Configuration.ConcurrentConnections must be greater than or equal to 0.");
        }

        // If MaxBytesPerSecond is not set, set it to the maximum value of long
        if (configuration.MaxBytesPerSecond <= 0)
        {
            configuration.MaxBytesPerSecond = long.MaxValue;
        }
        _globalBandwidth.BandwidthLimit = configuration.MaxBytesPerSecond;
        _optimizerBandit.SetSpeedLimit(configuration.MaxBytesPerSecond);
    }

    /// <summary>
    /// Releases all resources used by the downloader.
    /// </summary>
    public void Dispose()
    {
        if (_logger.IsEnabled(LogLevel.Trace))
            _logger.LogTrace("Disposing CiDownloader.");
        _httpClient.Dispose();
    }
}
