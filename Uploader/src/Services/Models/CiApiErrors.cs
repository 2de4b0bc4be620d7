namespace Uploader.Services.Models;

/// <summary>Machine-readable error codes from the CI Tasks API (<see cref="FeedbackException.TaskError"/>).</summary>
public static class CiApiErrorCodes
{
    /// <summary>
    /// These values are compared against FeedbackException.TaskError, so they have to match the
    /// API's strings exactly.
    /// </summary>
    public const string DataTransferLimitExceeded = "DataTransferLimitExceeded";
    public const string InsufficientSpaceAvailable = "InsufficientSpaceAvailable";
    public const string NoPartsUploaded = "NoPartsUploaded";
    public const string InvalidAssetState = "InvalidAssetState";
    public const string InvalidFileType = "InvalidFileType";
}

/// <summary>Human-friendly strings paired with CI API codes (e.g. <c>Assets/Tasks</c> 409 conflict).</summary>
public static class CiApiErrorMessages
{
    /// <summary>
    /// Paired with a 409 conflict, meaning the asset needs no further upload.
    /// </summary>
    public const string AssetAlreadyUploaded = "Asset is already uploaded and available.";
}
