namespace Downloader.Models;

/// <summary>
/// What CiDownloader.CreateFileDownload needs to build one file download.
/// </summary>
public class DownloadFileRequest
{
    public string DownloadId { get; set; }
    public string Address { get; set; }
    public string FolderPath { get; set; }
    public string FileName { get; set; }
    public long? FileSize { get; set; }
    public bool OverrideExistingFile { get; set; }
}

/// <summary>
/// A part written to the file; the written parts of a download are its resume list.
/// </summary>
public class DownloadFilePartDto
{
    public int PartNumber { get; set; }
    public long Start { get; set; }
    public long End { get; set; }
    public long Size => End - Start + 1;
}

public class DownloadProgressEventArgs : EventArgs
{
    public float Progress { get; init; }
    public long DownloadedBytes { get; init; }
    public long ReceivedBytes { get; init; }
    public long BytesPerSecond { get; init; }
    public long AverageBytesPerSecond { get; init; }
    public int ActiveConnections { get; init; }
    public int TargetConnections { get; init; }
    public List<DownloadFilePartDto> DownloadedParts { get; init; } = [];
}

public class FileCreatedEventArgs : EventArgs
{
    public string FilePath { get; init; }
    public string FileName { get; init; }
    public long FileSize { get; init; }
}
