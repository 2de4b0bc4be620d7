/*
 * Concrete file event types. Each fixes its LocalFsEventType and forwards the name, path and watch
 * folder id to the base. Only Moved and Renamed set a previous path, and only Renamed also sets a
 * previous name.
 */
using Domain.Enums;

namespace Application.WatchFolders.Notifications.FileSystem;

public class LocalFileChanged : FileSystemEvent
{
    public LocalFileChanged(string name, string fullPath, long watchFolderId) : 
        base(name, fullPath, watchFolderId, LocalFsEventType.Modified, null, null)
    {
    }
}

public class LocalFileCreated : FileSystemEvent
{
    public LocalFileCreated(string name, string fullPath, long watchFolderId) : 
        base(name, fullPath, watchFolderId, LocalFsEventType.Created, null, null)
    {
    }
}

public class LocalFileDeleted : FileSystemEvent
{
    public LocalFileDeleted(string name, string fullPath, long watchFolderId) : 
        base(name, fullPath, watchFolderId, LocalFsEventType.Deleted, null, null)
    {
    }
}

public class LocalFileMoved : FileSystemEvent
{
    /// <summary>
    /// A move passes null for the old name, so PreviousResourceName stays null while oldPath fills
    /// the previous path that equality compares.
    /// </summary>
    public LocalFileMoved(string name, string fullPath, string oldPath, long watchFolderId) : 
        base(name, fullPath, watchFolderId, LocalFsEventType.Moved, null, oldPath)
    {
    }
}

public class LocalFileRenamed : FileSystemEvent
{
    /// <summary>
    /// Both old name and old path are kept, so a rename carries all four name and path values.
    /// </summary>
    public LocalFileRenamed(string newName, string newPath, string oldName, string oldPath, long watchFolderId) : 
        base(newName, newPath, watchFolderId, LocalFsEventType.Renamed, oldName, oldPath)
    {
    }
}
