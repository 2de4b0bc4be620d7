/*
 * Base for notifications published through MediatR. Subclasses override the resource ids, names
 * and paths they carry, and Type reports the runtime class name.
 */
using MediatR;

namespace Domain.Common;

public abstract class BaseEvent : INotification
{
    public string Type => GetType().Name;
    
    public virtual long? AssetId { get; set; }
    public virtual long? FolderId { get; set; }
    public virtual long? JobId { get; set; }
    public virtual long? ParentId { get; set; }
    public virtual long? RootFolderId { get; set; }
    
    /// <summary>
    /// These getter-only properties return null unless a subclass overrides them.
    /// </summary>
    public virtual string? ResourceName { get; }
    public virtual string? ResourcePath { get; }
    public virtual string? PreviousResourceName { get; }
    public virtual string? PreviousResourcePath { get; }
    public virtual long? WatchFolderId { get; set; }

    /// <summary>
    /// Stamped in UTC when the event is created, unless an initializer sets it.
    /// </summary>
    public virtual DateTime Timestamp { get; init; } = DateTime.UtcNow;
}
