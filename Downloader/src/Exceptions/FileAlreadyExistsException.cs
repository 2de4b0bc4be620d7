/*
 * Message-only subtype of CiDownloaderException, so catching the base also catches it.
 */
namespace Downloader.Exceptions;

public class FileAlreadyExistsException : CiDownloaderException
{
    public FileAlreadyExistsException(string message) : base(message) { }
}
