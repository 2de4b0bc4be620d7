/*
 * A file entry under a watch directory, with its size, sync status, optional remote asset and
 * folder ids, last error and a correlation id.
 */
using Domain.Common;
using Domain.Enums;

namespace Domain.Entities;

public class WatchFile : BaseAuditableEntity
{
    public required string Name { get; set; }
    public required string Path { get; set; }
    public required long Size { get; set; }
    public long WatchDirectoryId { get; set; }
    public WatchDirectory WatchDirectory { get; set; } = null!;
    public required WatchFolderSyncStatus SyncStatus { get; set; }
    public string? CiAssetId { get; set; }
    public string? CiFolderId { get; set; }
    public string? LastError { get; set; }
    public required string CorrelationId { get; set; }
}
