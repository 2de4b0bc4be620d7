/*
 * Fills every field of a file system event from its constructor arguments and stamps TimeStamp
 * with the current UTC time, so an event records when it was constructed.
 */
using Domain.Enums;

namespace Application.WatchFolders.Notifications.FileSystem;

public partial class FileSystemEvent
{
    protected FileSystemEvent(string name, string fullPath, long watchFolderId, LocalFsEventType eventType,
        string? previousName, string? previousFullPath)
    {
        resourceName = name;
        resourcePath = fullPath;
        WatchFolderId = watchFolderId;
        EventType = eventType;
        previousResourceName = previousName;
        previousResourcePath = previousFullPath;
        TimeStamp = DateTime.UtcNow;
    }
}
