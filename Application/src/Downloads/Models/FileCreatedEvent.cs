/*
 * Public notification that the target file now exists; the required members force whoever creates
 * it to fill in the id, path, name and size.
 */
namespace Application.Downloads.Models;

public class FileCreatedEvent : ApplicationEvent, IDownloadEventData
{
    public FileCreatedEvent(string id, string type) : base(id, type)
    {
    }

    public required string DownloadId { get; set; }
    public required string FilePath { get; set; }
    public required string FileName { get; set; }
    public required long FileSize { get; set; }
}
