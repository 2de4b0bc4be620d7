/*
 * A remote change event tied to a watch directory, optionally with source and target directories,
 * a watched file, and remote asset or folder identifiers. Status and RetryCount track how its
 * processing goes.
 */
using Domain.Common;
using Domain.Enums;

namespace Domain.Entities;

public class CiEvent : BaseAuditableEntity
{
    public required string CiEventId {get;set;}
    public required string Type {get;set;}
   
    public required long WatchDirectoryId { get; set; }
    
    /// <summary>
    /// Because the member is required, initializers must set it; the null! default only silences
    /// the nullable warning.
    /// </summary>
    public required WatchDirectory WatchDirectory { get; set; } = null!;
    
    public long? TargetWatchDirectoryId { get; set; }
    
    public WatchDirectory? TargetWatchDirectory { get; set; }
    
    public long? SourceWatchDirectoryId { get; set; }
    
    public WatchDirectory? SourceWatchDirectory { get; set; }

    public long? WatchFileId { get; set; }
    
    public WatchFile? WatchFile { get; set; }
    
    public string? CiAssetId {get;set;}
   
    public string? CiAssetName {get; set;}
    
    public string? CiFolderId {get; set;}
    
    public string? CiFolderName {get; set;}
    
    public CiEventStatus Status {get;set;}

    public int RetryCount { get; set; }

    public required long Size { get; set; }
}
