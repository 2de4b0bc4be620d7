/*
 * Exposes a single speed reading for the downloader.
 */
namespace Downloader;

public interface ICiDownloaderStatus
{
    long Speed { get; }
}
