/*
 * A captured local file-system change under a watch folder, recording its kind, paths, times and a
 * correlation id. It also holds processing state: an attempt count, the next attempt time and the
 * last error.
 */
using Domain.Common;
using Domain.Enums;

namespace Domain.Entities;

public class LocalFsEvent : BaseAuditableEntity
{
    public required LocalFsEventType Kind { get; set; }
    public required DateTime OccurredOn { get; set; }
    public required DateTime CapturedOn { get; set; }
    public required string ResourcePath { get; set; }
    public required string PreviousResourcePath { get; set; }
    public required bool IsDirectory { get; set; }

    public LocalFsEventProcessStatus ProcessStatus { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? NextAttemptOn { get; set; }
    public string? LastError { get; set; }
    public required string CorrelationId { get; set; }

    public required long WatchFolderId { get; set; }
    public WatchFolder WatchFolder { get; set; } = null!;

    /// <summary>
    /// Only the status changes; the attempt count, next attempt time and last error are left as
    /// they are.
    /// </summary>
    public void Fail()
    {
        ProcessStatus = LocalFsEventProcessStatus.Failed;
    }

    /// <summary>
    /// Predicates exist for three of the eight event kinds.
    /// </summary>
    public bool IsCreated() => Kind == LocalFsEventType.Created;
    public bool IsModified() => Kind == LocalFsEventType.Modified;
    public bool IsRenamed() => Kind == LocalFsEventType.Renamed;
}
