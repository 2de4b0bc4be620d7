/*
 * Sync progress shared by watch folders, directories and files.
 */
namespace Domain.Enums;

public enum WatchFolderSyncStatus
{
    Pending, InProgress, Completed, Failed
}
