/*
 * Base exception for downloader errors, carrying only a message.
 */
namespace Downloader.Exceptions;

public class CiDownloaderException : Exception
{
    public CiDownloaderException(string message) : base(message) { }
}
