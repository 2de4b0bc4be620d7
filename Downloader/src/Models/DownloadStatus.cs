/*
 * Possible states of a download; default(DownloadStatus) is NotStarted.
 */
namespace Downloader.Models;

public enum DownloadStatus
{
    NotStarted,
    InProgress,
    Failed,
    Paused,
    Canceled,
    Completed
}
