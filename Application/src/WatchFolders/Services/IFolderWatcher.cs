/*
 * Contract to watch a folder path under a watch folder id, to unwatch one path, or to unwatch all
 * paths.
 */
using Application.WatchFolders.Notifications.FileSystem;

namespace Application.WatchFolders.Services;

public interface IFolderWatcher
{
    void WatchFolder(string folderPath, long watchFolderId);

    void UnwatchFolder(string folderPath);

    void UnwatchAll();
}
