using Common;
using Microsoft.Extensions.DependencyInjection;

namespace Downloader;

/// <summary>
/// Presents an implementation of the ICiDownloaderStatus interface
/// </summary>
public class CiDownloaderStatus : ICiDownloaderStatus
{
    private readonly IBandwidth _globalBandwidth;

    /// <summary>
    /// Initializes a new instance of the <see cref="CiDownloaderStatus"/> class with the specified bandwidth <see cref="IBandwidth"/> instance.
    /// </summary>
    /// <param name="globalBandwidth">An instance of <see cref="IBandwidth"/> that represents the bandwidth settings to be used by the downloader.</param>
    public CiDownloaderStatus(
        [FromKeyedServices("CiDownloaderBandwidth")]
        IBandwidth globalBandwidth)
    {
        _globalBandwidth = globalBandwidth;
    }

    /// <summary>
    /// Display the speed
    /// </summary>
    public long Speed => _globalBandwidth.Speed;
}
