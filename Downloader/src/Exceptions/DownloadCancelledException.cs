/*
 * Message-only subtype of CiDownloaderException, so catching the base also catches it.
 */
namespace Downloader.Exceptions;

public class DownloadCancelledException : CiDownloaderException
{
    public DownloadCancelledException(string message) : base(message) { }
}
