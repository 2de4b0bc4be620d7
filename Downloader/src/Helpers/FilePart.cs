namespace Downloader.Helpers;

/// <summary>
/// One planned part of a download: the inclusive byte range [Start, End] of the file.
/// </summary>
internal class FilePart
{
    public int PartNumber { get; init; }
    public long Start { get; init; }
    public long End { get; init; }
    public long Size => End - Start + 1;
}
