/*
 * Abstract event base that exposes a BatchItem's identity, hierarchy, size counters, timestamps
 * and CI ids as read-only properties.
 */
using Domain.Common;
using Domain.Entities;

namespace Application.Events.Folders;

/// <summary>
/// Each property reads the captured item when accessed rather than copying its value, so later
/// changes to that item show through the event.
/// </summary>
public abstract class BatchItemBaseEvent(BatchItem item) : BaseEvent
{
    /// <summary>
    /// The item's own id is reported as BaseEvent's FolderId.
    /// </summary>
    public override long? FolderId => item.Id;

    public override string ResourceName => item.Name;

    public override string ResourcePath => item.Path;
    
    public long Size => item.Size;
    public long TotalAssetCount => item.TotalAssetCount;
    public long TotalFolderCount => item.TotalFolderCount;

    public override long? ParentId => item.ParentId;

    public override long? RootFolderId => item.RootFolderId;

    public DateTime CreatedOn => item.CreatedOn;

    public DateTime? ModifiedOn => item.ModifiedOn;
    
    public string CiSpaceId => item.CiSpaceId;
    
    public string CiId => item.CiId;
    
    public string? ParentCiFolderId => item.ParentCiFolderId;
}
