/*
 * Message-only subtype of CiDownloaderException, so catching the base also catches it.
 */
namespace Downloader.Exceptions;

public class DownloadPausedException : CiDownloaderException
{
    public DownloadPausedException(string message) : base(message) { }
}
