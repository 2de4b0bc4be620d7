/*
 * Folder counterparts of the file events, using the same event types and argument order. Because
 * equality ignores the concrete class, a folder event equals a file event of the same type and
 * paths.
 */
using Domain.Enums;

namespace Application.WatchFolders.Notifications.FileSystem;

public class LocalFolderChanged : FileSystemEvent
{
    public LocalFolderChanged(string name, string fullPath, long watchFolderId) : 
        base(name, fullPath, watchFolderId, LocalFsEventType.Modified, null, null)
    {
    }
}

public class LocalFolderCreated : FileSystemEvent
{
    public LocalFolderCreated(string name, string fullPath, long watchFolderId) : 
        base(name, fullPath, watchFolderId, LocalFsEventType.Created, null, null)
    {
    }
}

public class LocalFolderDeleted : FileSystemEvent
{
    public LocalFolderDeleted(string name, string fullPath, long watchFolderId) : 
        base(name, fullPath, watchFolderId, LocalFsEventType.Deleted, null, null)
    {
    }
}

public class LocalFolderMoved : FileSystemEvent
{
    /// <summary>
    /// As with file moves, the old name stays null and only the old path is recorded.
    /// </summary>
    public LocalFolderMoved(string name, string fullPath, string oldPath, long watchFolderId) : 
        base(name, fullPath, watchFolderId, LocalFsEventType.Moved, null, oldPath)
    {
    }
}

public class LocalFolderRenamed : FileSystemEvent
{
    /// <summary>
    /// The rename is the only folder event that sets both previous name and previous path.
    /// </summary>
    public LocalFolderRenamed(string name, string fullPath, string oldName, string oldFullPath, long watchFolderId) :
        base(name, fullPath, watchFolderId, LocalFsEventType.Renamed, oldName, oldFullPath)
    {
    }
}
