/*
 * Contract for one file download. It covers the download's settings, its live speed and progress
 * figures, its status, progress and file-created events, and controls to start, resume, pause and
 * cancel.
 */
using Downloader.Services;

namespace Downloader.Models;

public interface IDownload
{
    string Address { get; set; }
    string FolderPath { get; set; }
    long ChunkSize { get; set; }
    string FileName { get; set; }
    long BufferBlockSize { get; set; }
    bool OverrideExistingFile { get; set; }
    string DownloadId { get; set; }

    long? FileSize { get; set; }
    long BytesPerSecond { get; }
    float Progress { get; }
    long DownloadedBytes { get; }
    long AverageBytesPerSecond { get; }
    DownloadStatus Status { get; set; }

    event EventHandler<DownloadProgressEventArgs> DownloadProgress;
    event EventHandler<FileCreatedEventArgs> FileCreated;

    Task StartAsync(CancellationToken pauseToken, CancellationToken cancelToken);
    /// <summary>
    /// Takes the parts already finished, plus separate pause and cancel tokens as StartAsync does.
    /// </summary>
    Task ResumeAsync(List<int> completedParts, CancellationToken pauseToken, CancellationToken cancelToken);
    void Pause();
    Task CancelAsync();
}
