/*
 * Holds a connection count, a sample count and a byte total as plain settable counters.
 */
namespace Uploader.Models;

public class FilePartConnectionStats
{
    public int ConnectionCount { get; set; }

    public long SampleCount { get; set; }

    public long BytesTransferred { get; set; }
}
