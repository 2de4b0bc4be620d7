/*
 * Fields shared by start and resume requests, which DownloadHandlerBase copies into the
 * downloader's own request.
 */
namespace Application.Downloads.Handlers;

public abstract class DownloadRequestBase
{
    public string FolderPath { get; set; }
    public string FileName { get; set; }
    public long? FileSize { get; set; }
    public string Location { get; set; }
    public string DownloadId { get; set; }
    public bool OverrideExistingFile { get; set; }
    public abstract string Type { get; }
}
