namespace Uploader.Helpers;

public class FilePartHelper
{
    /// <summary>
    /// Caps the count at 10000 parts; for example, 100000 MiB at 5 MiB per part becomes parts of 10
    /// MiB.
    /// </summary>
    public static long GetPartSize(long fileSize, long requestedPartSize)
    {
        // A file smaller than the requested size becomes a single part; a fileSize of 0 gives a
        // part size of 0, and the division below then yields NaN.
        var partSize = Math.Min(requestedPartSize, fileSize);

        // S3 multipart upload has a maximum of 10000 parts
        // If we exceed this limit, we need to increase the part size
        var partCount = (int)Math.Ceiling((double)fileSize / partSize);
        if (partCount > 10000)
        {
            // Calculate the minimum part size needed to stay within the 10000 part limit
            partSize = (long)Math.Ceiling(fileSize / 10000.0);
        }

        return partSize;
    }

    /// <summary>
    /// For 12 MiB at 5 MiB per part across 3 parts, the last part is 12 - 2*5 = 2 MiB.
    /// </summary>
    public static long CalculatePartSize(long partSize, long fileSize, int partNumber, int partCount)
    {
        if (partCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(partCount), "Part count must be greater than zero.");
        }

        if (partNumber <= 0 || partNumber > partCount)
        {
            throw new ArgumentOutOfRangeException(nameof(partNumber), "Part number must be within the upload part range.");
        }

        return partNumber == partCount
            ? fileSize - (partCount - 1) * partSize
            : partSize;
    }
}
