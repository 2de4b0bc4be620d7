/*
 * Applies a partial settings change to the injected DownloaderConfiguration, then hands the whole
 * object to the downloader. Each nullable field overwrites its setting only when it has a value,
 * so a request carrying only MaxBytesPerSecond changes just the rate limit and leaves the rest as
 * before. The configuration object is changed in place, so any other holder of the same instance
 * sees the new values.
 */
using Downloader;
using MediatR;

namespace Application.Downloads.Handlers;

public class UpdateDownloaderConfigurationRequestHandler : IRequestHandler<UpdateDownloaderConfigurationRequest>
{
    private readonly DownloaderConfiguration _downloaderConfiguration;
    private readonly ICiDownloader _downloader;

    public UpdateDownloaderConfigurationRequestHandler(DownloaderConfiguration downloaderConfiguration, ICiDownloader downloader)
    {
        _downloaderConfiguration = downloaderConfiguration;
        _downloader = downloader;
    }

    public async Task Handle(UpdateDownloaderConfigurationRequest request, CancellationToken cancellationToken)
    {
        if (request.ConcurrentConnections.HasValue)
        {
            _downloaderConfiguration.ConcurrentConnections = request.ConcurrentConnections.Value;
        }
        if (request.AutoAdjustConnections.HasValue)
        {
            _downloaderConfiguration.AutoAdjustConnections = request.AutoAdjustConnections.Value;
        }
        if (request.ChunkSize.HasValue)
        {
            _downloaderConfiguration.ChunkSize = request.ChunkSize.Value;
        }
        if (request.BufferBlockSize.HasValue)
        {
            _downloaderConfiguration.BufferBlockSize = request.BufferBlockSize.Value;
        }
        if (request.MaxBytesPerSecond.HasValue)
        {
            _downloaderConfiguration.MaxBytesPerSecond = request.MaxBytesPerSecond.Value;
        }
        if (request.MaxMemoryBufferSize.HasValue)
        {
            _downloaderConfiguration.MaxMemoryBufferSize = request.MaxMemoryBufferSize.Value;
        }
        // The configuration is pushed even when no field was set, and values are not range-checked
        // here, so a zero or negative size passes through as given.
        _downloader.SetConfiguration(_downloaderConfiguration, cancellationToken);
    }
}
