/*
 * A directory node in a watch folder's tree, linked to its parent directory, subdirectories and
 * files. It keeps size, file and folder totals, completed and failed counts, a sync status and an
 * optional remote folder id.
 */
using Domain.Common;
using Domain.Enums;

namespace Domain.Entities;

public class WatchDirectory : BaseAuditableEntity
{
    public required string Name { get; set; }
    public required string Path { get; set; }
    public required long Size { get; set; }
    public required long FileCount { get; set; }
    public required long FolderCount { get; set; }
    public long CompletedCount { get; set; }
    public long FailedCount { get; set; }
    public string? CiFolderId { get; set; }

    public long WatchFolderId { get; set; } = 0;
    public WatchFolder WatchFolder { get; set; } = null!;
    public required WatchFolderSyncStatus SyncStatus { get; set; }
    public long? ParentWatchDirectoryId { get; set; }
    public WatchDirectory? ParentWatchDirectory { get; set; }
    /// <summary>
    /// The child lists start empty, so entries can be added without null checks.
    /// </summary>
    public List<WatchDirectory> SubDirectories { get; set; } = new();
    public List<WatchFile> WatchFiles { get; set; } = new();
    public bool NeedsRescan { get; set; }
    public string? LastError { get; set; }
}
