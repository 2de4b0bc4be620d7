/*
 * Creates downloads from requests and accepts configuration; disposing releases the downloader.
 */
using Downloader.Models;

namespace Downloader;

public interface ICiDownloader : IDisposable
{
    IDownload CreateFileDownload(DownloadFileRequest request);
    void SetConfiguration(DownloaderConfiguration configuration, CancellationToken cancellationToken);
}
