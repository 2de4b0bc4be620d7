/*
 * Defines the shared payload of the batch status events: the batch's identity, status, direction,
 * resource type, size, item counts and paths. `IsWatchFolderTransfer` is derived purely from
 * whether `WatchFolderId` is set.
 */
using Domain.Common;
using Domain.Enums;

namespace Application.Services;

public abstract class BatchBaseEvent : BaseEvent
{
    public required long BatchId { get; set; }
    public required string Name { get; set; }
    public required BatchTransferStatus Status { get; set; }
    public required TransferDirection Direction { get; set; }
    public required BatchTransferResourceType ResourceType { get; set; }
    public required long Size { get; set; }
    public required long FileCount { get; set; }
    public required long FailedCount { get; set; }
    public required long CompletedCount { get; set; }
    public string? ClientPath { get; set; }
    public string? ServerPath { get; set; }
    /// <summary>
    /// This overrides the base event's `WatchFolderId` and makes it required here, so every batch
    /// event must state it, even when it is null.
    /// </summary>
    public override required long? WatchFolderId { get; set; }
    public required long? WatchDirectoryId { get; set; }

    public bool IsWatchFolderTransfer => WatchFolderId.HasValue;
}
