/*
 * Event payloads for uploads: a progress snapshot with speeds, connection counts and uploaded
 * parts; the id and part count of a newly created asset; and a per-part record built from a
 * FilePart.
 */
using Uploader.Models;

namespace Uploader;

public class UploadProgressEventArgs : EventArgs
{
    public required string UploadId { get; set; }
    public float Progress
    {
        get;
        set;
    }

    public long BytesPerSecond { get; set; }
    public long AverageBytesPerSecond { get; set; }
    public int ActiveConnections { get; set; }
    public int TargetConnections { get; set; }
    public List<UploadPartDto>? UploadedParts { get; set; }
    public required long UploadedBytes { get; set; }
    public required long SentBytes { get; set; }
}

public class UploadAssetCreatedEventArgs
{
    public string? AssetId { get; set; }
    public int PartCount { get; set; }
}

public class UploadPartDto
{
    public required int PartNumber { get; set; }
    public required long PartSize { get; set; }

    public string?
        ETag
    {
        get;
        set;
    }

    /// <summary>
    /// A FilePart without a Size maps to a PartSize of 0.
    /// </summary>
    internal static UploadPartDto FromFilePart(FilePart part) => new() { PartNumber = part.PartNumber, PartSize = part.Size ?? 0, ETag = part.ETag };
}
