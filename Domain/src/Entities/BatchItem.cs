/*
 * One file or folder inside a batch transfer; its parent and root-folder links form a tree. Each
 * item carries separate transfer, prepare and verification statuses, remote identifiers, multipart
 * upload state and a timestamp for each stage. Every public Fail overload passes to one private
 * method. That method marks both statuses failed and takes the reason from its input, the state
 * flags or the stored error code. It then uses that reason and the direction to decide whether a
 * retry is allowed.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Domain.Common;
using Domain.Enums;

namespace Domain.Entities;

public class BatchItem : BaseAuditableEntity
{
    public required BatchItemType Type { get; set; }
    public required TransferStatus TransferStatus { get; set; }
    public required PrepareStatus PrepareStatus { get; set; }
    public required VerificationStatus VerificationStatus { get; set; }
    public required TransferDirection Direction { get; set; }

    public required long BatchId { get; set; }
    public BatchTransfer? Batch { get; set; }

    public required string Name { get; set; }
    public required string Path { get; set; }
    public required string ServerAbsolutePath { get; set; }
    public required string FolderPath { get; set; }

    public required string CiId { get; set; }

    public bool UseDirectS3Upload { get; set; }
    public string? UploadPackageId { get; set; }
    public string? S3Key { get; set; }
    public string? S3UploadId { get; set; }
    public bool S3MultipartCompleted { get; set; }
    public int PartCount { get; set; }
    public required string ParentCiFolderId { get; set; }
    public required string CiSpaceId { get; set; }
    public required bool IsFromCatalog { get; set; }
    public required long Size { get; set; }
    public long TransferredSize { get; set; }
    
    public long InFlightTransferredSize { get; set; }
    
    public long TotalAssetCount { get; set; }
    public long TotalFolderCount { get; set; }

    public long? ParentId { get; set; }
    public BatchItem? Parent { get; set; }
    
    public long? RootFolderId { get; set; }
    public BatchItem? RootFolder { get; set; }
    /// <summary>
    /// True for any item without a parent; this is the same test as IsBatchRoot.
    /// </summary>
    public bool IsRootFolder => !ParentId.HasValue;
    
    public string? LocalMd5Checksum { get; set; }
    public required string CiMd5Checksum { get; set; }
    public string? DownloadUrl { get; set; }

    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Exception { get; set; }
    public int RetryCount { get; set; }
    public DateTime? PreparedOn { get; set; }
    public DateTime? StartedOn { get; set; }
    public DateTime? PausedOn { get; set; }
    public DateTime? CanceledOn { get; set; }
    public DateTime? TransferredOn { get; set; }
    public DateTime? VerifiedOn { get; set; }
    public DateTime? FailedOn { get; set; }
    public DateTime? CompletedOn { get; set; }
    public bool OverrideExistingFile { get; set; }
    public bool IsDownloadable { get; set; }
    public bool IsArchiving { get; set; }
    public bool IsArchived { get; set; }
    public bool IsRestoring { get; set; }
    public bool IsIncomplete { get; set; }
    public bool IsExecutableFile { get; set; }
    public bool IsVirusDetected { get; set; }
    public bool IsUploading { get; set; }
    public bool HasInsufficientDownloadRights { get; set; }
    public TransferReasonCode? FailureReasonCode { get; set; }
    public bool IsVerificationFailed { get; set; }
    public bool CanRetry { get; set; } = true;

    
    public long? WatchFolderId { get; set; }
    public long? WatchDirectoryId { get; set; }
    public long? WatchFileId { get; set; }
    
    public long Speed { get; set; }

    /// <summary>
    /// Not persisted, so each loaded instance gets a fresh, uncompleted source.
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes the source.
    /// </summary>
    [NotMapped]
    public readonly TaskCompletionSource ProcessedCompletionSource

        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// FilePart equality uses the part number, item id and batch id, so adding the same part twice
    /// keeps only one entry.
    /// </summary>
    public ICollection<FilePart> CompletedParts { get; set; } = new HashSet<FilePart>();
    public ICollection<BatchItem> Children { get; set; } = new HashSet<BatchItem>();
    
    /// <summary>
    /// Renders as, for example, "Asset:42 - &lt;CiId&gt; - &lt;Name&gt;", with the type shown as
    /// its enum name.
    /// </summary>
    public override string ToString() => $"{Type:G}:{Id} - {CiId} - {Name}";

    public void Fail(TransferReasonCode failureReason)
    {
        Fail(failureReason, null, null);
    }

    public void Fail(string? errorCode, string? errorMessage)
    {
        Fail(null, errorCode, errorMessage);
    }

    public void Fail()
    {
        Fail(null, null, null);
    }

    /// <summary>
    /// The message goes to ErrorMessage, and the full exception text, including the stack trace,
    /// goes to Exception. No error code is set, so the reason comes from the state flags or falls
    /// back to UnexpectedError.
    /// </summary>
    public void Fail(Exception exception)
    {
        Fail(null, null, exception.Message);
        Exception = exception.ToString();
    }

    /// <summary>
    /// ErrorCode is assigned before the reason is resolved because ResolveFailureReasonCode reads
    /// it. An explicit reason skips resolution entirely, and FailureReasonCode is assigned just
    /// before .Value is read, so .Value cannot throw.
    /// </summary>
    private void Fail(TransferReasonCode? failureReason, string? errorCode = null, string? errorMessage = null)
    {
        TransferStatus = TransferStatus.Failed;
        VerificationStatus = VerificationStatus.Failed;
        // Progress is discarded, so TransferredSize restarts from zero.
        TransferredSize = 0;
        FailedOn = DateTime.UtcNow;
        ErrorCode = errorCode;
        ErrorMessage = errorMessage;
        FailureReasonCode = failureReason ?? ResolveFailureReasonCode();
        CanRetry = ResolveCanRetry(FailureReasonCode.Value);
    }
    
    public void Pause()
    {
        TransferStatus = TransferStatus.Paused;
        PausedOn = DateTime.UtcNow;
    }

    /// <summary>
    /// Uploads may retry unless the reason is one of four listed cases. Downloads retry only when
    /// the item is downloadable and the reason is VerificationFailed. Resolution never produces
    /// VerificationFailed, so a download becomes retryable only when Fail is called with that
    /// reason explicitly. For example, error code "AssetTrashed" resolves to NotFound: an upload
    /// can retry, but a download cannot.
    /// </summary>
    private bool ResolveCanRetry(TransferReasonCode failureReason)
    {
        if (Direction == TransferDirection.Upload)
        {
            return failureReason
                is not TransferReasonCode.ExecutableFile
                and not TransferReasonCode.DataTransferLimitExceed
                and not TransferReasonCode.EmptyFile
                and not TransferReasonCode.FileAlreadyExists;
        }

        if (!IsDownloadable)
        {
            return false;
        }

        return failureReason is (TransferReasonCode.VerificationFailed);
    }

    /// <summary>
    /// The flags are checked in this order and the first one set wins; an item that is both
    /// archived and executable gets Archived. A detected virus stops the search with
    /// UnexpectedError. If no flag is set, the stored error code is mapped, with UnexpectedError as
    /// the fallback.
    /// </summary>
    private TransferReasonCode ResolveFailureReasonCode()
    {
        var defaultFailureReason = TransferReasonCode.UnexpectedError;


        if (IsArchiving) return TransferReasonCode.Archiving;
        if (IsArchived) return TransferReasonCode.Archived;
        if (IsRestoring) return TransferReasonCode.Restoring;
        if (IsIncomplete) return TransferReasonCode.Incomplete;
        if (IsExecutableFile) return TransferReasonCode.ExecutableFile;
        if (IsVirusDetected) return defaultFailureReason;
        if (IsUploading) return TransferReasonCode.UploadInProgress;
        if (HasInsufficientDownloadRights) return TransferReasonCode.InsufficientPermissions;

        return ResolveFailureReasonCodeFromErrorCode() ?? defaultFailureReason;
    }

    /// <summary>
    /// A blank or unknown code returns null so the caller applies its default; three different
    /// codes all map to NotFound.
    /// </summary>
    private TransferReasonCode? ResolveFailureReasonCodeFromErrorCode()
    {
        if (string.IsNullOrWhiteSpace(ErrorCode)) return null;

        return ErrorCode switch
        {
            "InvalidFileType" => TransferReasonCode.ExecutableFile,
            "MissingOrInvalidFileSize" => TransferReasonCode.EmptyFile,
            "DataTransferLimitExceeded" => TransferReasonCode.DataTransferLimitExceed,
            "InsufficientSpaceAvailable" => TransferReasonCode.InsufficientStorageAvailable,
            "InvalidOperationOnWatermarkedWorkspace" => TransferReasonCode.WatermarkedVideo,
            "AssetNotFound" => TransferReasonCode.NotFound,
            "AssetDeleted" => TransferReasonCode.NotFound,
            "AssetTrashed" => TransferReasonCode.NotFound,
            "InvalidAssetState" => TransferReasonCode.UploadInProgress,
            "FileAlreadyExists" => TransferReasonCode.FileAlreadyExists,
            _ => null
        };
    }
    
    public bool IsBatchRoot() => !ParentId.HasValue;
    /// <summary>
    /// True only when both the asset count and the folder count are zero.
    /// </summary>
    public bool IsEmpty() => TotalAssetCount == 0 && TotalFolderCount == 0;
}
