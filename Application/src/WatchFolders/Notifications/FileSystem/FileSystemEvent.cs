/*
 * Base type for local file and folder change events. It holds the current and previous name and
 * path behind read-only overrides. Equality uses only the event type, the current path and the
 * previous path, so two Created events for the same path compare equal even when their timestamps
 * or watch folders differ.
 */
using Domain.Common;
using Domain.Entities;
using Domain.Enums;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Application.WatchFolders.Notifications.FileSystem;

public partial class FileSystemEvent : BaseEvent
{
    private string resourceName;
    private string resourcePath;
    private string previousResourceName = null;
    private string previousResourcePath = null;

    public override long? WatchFolderId { get; set; }

    public override string ResourceName => resourceName;
    public override string ResourcePath => resourcePath;
    public override string PreviousResourceName => previousResourceName;
    public override string PreviousResourcePath => previousResourcePath;

    public LocalFsEventType EventType { get; }
    public DateTime TimeStamp { get; set; }

    /// <summary>
    /// Any FileSystemEvent subtype can match, so a file event and a folder event with the same type
    /// and paths are equal; GetHashCode combines the same three fields to stay consistent.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not FileSystemEvent o) return false;
        return EventType == o.EventType
            && ResourcePath == o.ResourcePath
            && PreviousResourcePath == o.PreviousResourcePath;
    }

    public override int GetHashCode()
        => HashCode.Combine(EventType, ResourcePath, PreviousResourcePath);
}
