/*
 * Creates uploads of local files to either the CI asset backend or S3. Every upload draws on one
 * bandwidth meter, one task pool and one bandit optimizer held by this uploader. The internal
 * constructor takes those pieces and an HttpClient from dependency injection and does not own the
 * client. The public constructor builds its own client over the process-wide shared handler, along
 * with a private pool, meter and bandit, and does own it. Each Create*Upload call wraps a fresh
 * backend in an Upload, so concurrent uploads compete for the same connection slots and bandwidth
 * limit, which SetConfiguration retunes at runtime.
 */
using System.Threading.Channels;
using System.Threading.Tasks.Dataflow;
using Common;
using Common.RateLimiting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Polly.Fallback;
using Polly.Registry;
using Polly.Retry;
using Polly.Timeout;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Uploader.Helpers;
using Uploader.Services;

namespace Uploader;

/// <summary>
/// Provides functionalities to upload files.
/// </summary>
public class CiUploader : ICiUploader, IDisposable
{
    /// <summary>
    /// True only when the public constructor created the HttpClient; Dispose checks it so a
    /// container-supplied client is never disposed here.
    /// </summary>
    private readonly bool _ownsClient;

    private readonly ILogger<CiUploader> _logger;
    /// <summary>
    /// Replaced by SetConfiguration, but the API client keeps the base URLs read at construction,
    /// so later URL changes do not reach it.
    /// </summary>
    private UploaderConfiguration? _configuration = null;

    private CiApiClient _ciApiClient;
    
    private readonly ResiliencePipelineProvider<string> _retryProvider;
    private readonly IBandwidth _globalBandwidth;
    private readonly HttpClient _uploadHttpClient;
    /// <summary>
    /// Shared by every Upload this instance creates; its target connection count is what
    /// SetConfiguration adjusts.
    /// </summary>
    private readonly ITaskPool _taskPool;
    private readonly IUploadOptimizerBandit _uploaderBandit;


    /// <summary>
    /// Creates an uploader that uses the injected HttpClient.
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    internal CiUploader(UploaderConfiguration configuration,
        ResiliencePipelineProvider<string> retryProvider,
        IBandwidth globalBandwidth,
        ITaskPool taskPool,
        IUploadOptimizerBandit uploaderBandit,
        HttpClient httpClient,
        IAccessTokenAccessor tokenAccessor,
        ILogger<CiUploader> logger)
    {

        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace("CiUploader instantiated with injected HttpClient.");
        }
        
        _retryProvider = retryProvider;
        _globalBandwidth = globalBandwidth;
        _uploadHttpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // The client belongs to the container's HttpClientFactory, so this instance must not
        // dispose it.
        _ownsClient = false;
        _logger = logger;
        _taskPool = taskPool;
        _uploaderBandit = uploaderBandit;
        _configuration = configuration;
        // The API client shares the upload HttpClient, so API calls pass through the same handler
        // chain and connections as part uploads.
        _ciApiClient = new(_uploadHttpClient, _configuration.IoApiBaseUrl, _configuration.CiApiBaseUrl, tokenAccessor, _logger);
    }
    
    public CiUploader(UploaderConfiguration configuration, IAccessTokenAccessor tokenAccessor, ILogger<CiUploader> logger)
    {
        if (logger.IsEnabled(LogLevel.Trace))
        {
            logger.LogTrace("CiUploader instantiated with new HttpClient.");
        }

        // Reusing the process-wide handler shares sockets and HTTP/2 state with other transfer
        // clients; disposeHandler:false below keeps disposing this client from tearing that shared
        // handler down.
        SocketsHttpHandler primaryHandler = CiTransferSharedHandlers.SharedPrimaryHandler;

        // With an infinite Timeout the HttpClient never cancels a request on its own; only
        // cancellation tokens end a long upload.
        _uploadHttpClient = new(primaryHandler, disposeHandler: false)
        {
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        _ownsClient = true;
        _logger = logger;

        // This pool, meter and bandit are private to this instance, so the background workers
        // registered by AddCiUploader, which use the keyed singletons, neither see nor steer them.
        _taskPool = new TaskPool(300, 300, TaskPoolSchedulingMode.LargestFirst);
        _globalBandwidth = new Bandwidth();

        _uploaderBandit = new UploaderMultiArmedBandit(_globalBandwidth, logger);

        _configuration = configuration;
        _ciApiClient = new(_uploadHttpClient, _configuration.IoApiBaseUrl, _configuration.CiApiBaseUrl, tokenAccessor, _logger);
    }




    public long Speed => _globalBandwidth.Speed;

    /// <summary>
    /// Each call builds a new backend over the shared API client and hands the Upload the shared
    /// pool, meter and bandit, plus the request's UploadId and the caller's token.
    /// </summary>
    public IUpload CreateAssetUpload(CreateUploadRequest request, CancellationToken cancellationToken = default)
    {
        CiUploadBackend backend = new(_ciApiClient);
        
        return new Upload(request.FilePath, _globalBandwidth, _retryProvider, _uploadHttpClient, backend,
            _logger, request.UploadId, _taskPool, _uploaderBandit, cancellationToken);
    }

    public IUpload CreateS3Upload(Models.CreateS3UploadRequest request, CancellationToken cancellationToken = default)
    {
        // FileInfo.Length throws FileNotFoundException for a missing file, so a bad path fails
        // here before any backend or Upload exists.
        var fileInfo = new FileInfo(request.FilePath);

        S3UploadBackend backend = new(
            credentials: request.Credentials,
            fileSize: fileInfo.Length,
            credentialsProvider: request.CredentialsProvider);

        return new Upload(request.FilePath, _globalBandwidth, _retryProvider, _uploadHttpClient, backend,
            _logger, request.UploadId, _taskPool, _uploaderBandit, cancellationToken);
    }

    private void AssertConfiguration()
    {
        if (_configuration == null)
        {
            throw new InvalidOperationException("Configuration is not set.");
        }
        if (string.IsNullOrEmpty(_configuration.IoApiBaseUrl))
        {
            throw new InvalidOperationException("Configuration.IoApiBaseUrl is not set.");
        }
    }

    /// <summary>
    /// Stores the new configuration, then normalizes it in place, so the caller's object sees the
    /// changes. A limit of zero or less becomes long.MaxValue and a connection count of zero or
    /// less becomes 4. For example, ConcurrentConnections 0 and MaxBytesPerSecond 0 yield a target
    /// of 4 and an effectively unlimited rate.
    /// </summary>
    public void SetConfiguration(UploaderConfiguration configuration, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Applying new configuration: ConcurrentConnections={ConcurrentConnections}, MaxBytesPerSecond={MaxBytesPerSecond}, AutoAdjustConnections={AutoAdjustConnections}",
            configuration.ConcurrentConnections, configuration.MaxBytesPerSecond, configuration.AutoAdjustConnections);

        AssertConfiguration();
        _configuration = configuration;

        if (configuration.MaxBytesPerSecond <= 0)
        {
            configuration.MaxBytesPerSecond = long.MaxValue;
        }

        if (configuration.ConcurrentConnections <= 0)
        {
            configuration.ConcurrentConnections = 4;
        }

        _taskPool.SetTargetConnections(configuration.ConcurrentConnections);

        // Only a real change of limit resets anything, so re-applying the same settings keeps the
        // target just set from ConcurrentConnections.
        if (_globalBandwidth.BandwidthLimit != configuration.MaxBytesPerSecond)
        {
            if (configuration.AutoAdjustConnections)
            {
                // With auto-adjust on, a new limit restarts concurrency at one connection,
                // overriding the value just set; the optimizer worker then moves it to whatever
                // the bandit picks.
                _taskPool.SetTargetConnections(1);
            }
            _globalBandwidth.BandwidthLimit = configuration.MaxBytesPerSecond;
            _uploaderBandit.SetSpeedLimit(configuration.MaxBytesPerSecond);
        }
    }

    public long GetGlobalUploadSpeed()
    {
        return _globalBandwidth.Speed;
    }

    /// <summary>
    /// Counts tasks the pool is running now, which can differ from the target below; the optimizer
    /// worker waits for the two to match.
    /// </summary>
    public int GetActiveConnections()
    {
        return _taskPool.RunningTasks;
    }

    public int GetTargetConnections()
    {
        return _taskPool.TargetRunningTasks;
    }

    public void Dispose()
    {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Disposing CiUploader.");
        }
        // An owned client is disposed, but the shared handler survives because it was attached
        // with disposeHandler:false.
        if (_ownsClient)
        {
            _uploadHttpClient.Dispose();
        }
    }
}
