/*
 * A configured folder synced between a local path and a remote root folder in one direction. It
 * has a status, an optional root directory node, a rescan flag, and health-check, event-capture
 * and activity times.
 */
using Domain.Common;
using Domain.Enums;

namespace Domain.Entities;

public class WatchFolder : BaseAuditableEntity
{
    public required string Name { get; set; }
    public required string Path { get; set; }
    public required WatchFolderStatus Status { get; set; }
    public required WatchFolderDirection Direction { get; set; }
    public required string CiSpaceId { get; set; }
    public required string CiRootFolderId { get; set; }
    public long? RootDirectoryId { get; set; }
    public WatchDirectory? RootDirectory { get; set; }
    public DateTime? LastHealthCheckOn { get; set; }
    public bool NeedsRescan { get; set; }
    public DateTime? LastEventCaptureTime { get; set; }
    public DateTime? LastActivityOn { get; set; }
}
