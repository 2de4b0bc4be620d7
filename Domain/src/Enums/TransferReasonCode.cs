/*
 * Reasons attached to transfer failures. BatchItem maps its state flags and error codes onto these
 * values, and some reasons block retries.
 */
namespace Domain.Enums;

public enum TransferReasonCode
{
    BadRequest,
    Incomplete,
    Archived,
    Archiving,
    Restoring,
    ExecutableFile,
    InsufficientPermissions,
    WatermarkedVideo,
    ChecksumMismatch,
    DataTransferLimitExceed,
    NotFound,
    Canceled,
    TooManyRetries,
    InsufficientStorageAvailable,
    UploadInProgress,
    UnexpectedError,
    EmptyFile,
    VerificationFailed,
    FileAlreadyExists
}
