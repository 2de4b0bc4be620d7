/*
 * A whole transfer request in either direction, owning its BatchItems and the aggregate counters
 * for size, transferred, verified and failed files. Pause and Cancel change the persisted status
 * and trigger in-memory token sources that running work can observe. Resume restores InProgress
 * and either re-arms or replaces the pause source. The token sources are not persisted, so a
 * freshly loaded batch starts with uncancelled sources whatever its stored status.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Domain.Enums;

namespace Domain.Entities;

public class BatchTransfer : TransferrableEntity
{
    public required string Name { get; set; }
    public required BatchTransferStatus TransferStatus { get; set; }
    public required PrepareStatus PrepareStatus { get; set; }
    public required VerificationStatus VerificationStatus { get; set; }
    public required TransferDirection Direction { get; set; }
    public required BatchTransferResourceType ResourceType { get; set; }
    public BatchPauseSource? PauseSource { get; set; }
    public required string CiSpaceId { get; set; }
    public required bool IsCatalog { get; set; }
    public string? DestinationCiFolderId { get; set; }
    public string? IntegrationInvocationRequestId { get; set; }
    public string? IntegrationInvocationClientRequestId { get; set; }
    public long Size { get; set; }
    public long TransferredSize { get; set; }

    public long TransferredCount { get; set; }
    public required long FileCount { get; set; }
    public long VerifiedCount { get; set; }
    public long FailedCount { get; set; }
    public long VerificationFailedCount { get; set; }
    
    public long FolderCount { get; set; }
    public required string ClientPath { get; set; }
    public required string ClientDriveName { get; set; }
    public string? ServerPath { get; set; }
    public required bool HasAvailableDiskSpace { get; set; }
    
    public DateTime? CompletedOn { get; set; }
    public DateTime? PreparedOn { get; set; }
    public DateTime? VerifiedOn { get; set; }

    public TransferReasonCode? FailureReasonCode { get; set; }

    public BatchCleanupStatus? CleanupStatus { get; set; }
    public bool DeleteFilesOnCancel { get; set; }
    public long? WatchFolderId { get; set; }
    public WatchFolder? WatchFolder { get; set; }
    
    public long? WatchDirectoryId { get; set; }

    public WatchDirectory? WatchDirectory { get; set; }

    [NotMapped]
    public CancellationTokenSource PauseTokenSource = new();

    [NotMapped]
    public readonly CancellationTokenSource CancelTokenSource = new();

    public ICollection<BatchItem> Items { get; set; } = new HashSet<BatchItem>();

    public bool IsPaused() => TransferStatus == BatchTransferStatus.Paused;
    public bool IsCanceled() => TransferStatus == BatchTransferStatus.Canceled;

    public void Pause()
    {
        // The status is set before cancelling, so callbacks that run during Cancel already read
        // Paused.
        TransferStatus = BatchTransferStatus.Paused;
        PauseTokenSource.Cancel();
    }
    
    public void Cancel()
    {
        // As with Pause, callbacks triggered by the token already see the Canceled status.
        TransferStatus = BatchTransferStatus.Canceled;
        CancelTokenSource.Cancel();
    }


    /// <summary>
    /// TryReset re-arms both token sources only when they have not been cancelled. A cancelled pause
    /// source is replaced with a fresh one. A cancelled cancel source stays cancelled, so fresh work
    /// can still see it as cancelled after a resume.
    /// </summary>
    public void Resume()
    {
        TransferStatus = BatchTransferStatus.InProgress;
        if (!PauseTokenSource.TryReset())
        {
            // Work that captured a token before the swap keeps the old, cancelled one; only tokens
            // read from PauseTokenSource afterwards are live.
            PauseTokenSource = new CancellationTokenSource();
        }
        CancelTokenSource.TryReset();
    }

    /// <summary>
    /// Renders as, for example, "7 - &lt;Name&gt; (Upload - InProgress)".
    /// </summary>
    public override string ToString() => $"{Id} - {Name} ({Direction:G} - {TransferStatus:G})";
}
