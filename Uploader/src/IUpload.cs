using Uploader.Models;

namespace Uploader;

/// <summary>
/// Lifecycle states of an upload, in the order the enum declares them; Paused can be left again
/// through ResumeUploadAsync with the stored UploadId.
/// </summary>
public enum UploadStatus
{
	NotStarted,
	Preparing,
	InProgress,
	/// <summary>
	/// Set by Pause(); the upload session and its UploadId stay valid, so the transfer can be
	/// resumed later rather than restarted.
	/// </summary>
	Paused,
	Completed,
	/// <summary>
	/// Failed is distinct from a cancelled upload, which CancelAsync ends by deleting the session
	/// metadata.
	/// </summary>
	Failed
}

/// <summary>
/// One upload of a single file. Size, part and speed members describe the transfer as it runs, and
/// the events report asset resolution and byte progress to callers.
/// </summary>
public interface IUpload
{
	/// <summary>
	/// Raised once the target asset has been resolved during UploadAssetAsync or ResumeUploadAsync.
	/// UploadId is available immediately after Upload() returns; this event is the equivalent for AssetId.
	/// </summary>
	event EventHandler<UploadAssetCreatedEventArgs>? UploadAssetCreated;

	/// <summary>
	/// Raised as bytes are transferred to S3. Sender is the `Upload` instance; use UploadId to correlate.
	/// <para>All properties returned by UploadProgressEventArgs are thread-safe and also accessible directly from <see cref="Upload"/>.</para>
	/// </summary>
	event EventHandler<UploadProgressEventArgs>? UploadProgress;

	/// <summary>
	/// The identifier for the upload session that should be stored locally and used as an argument to the `ResumeUploadAsync` method.
	/// </summary>
	string UploadId { get; }

	/// <summary>
	/// The identifier for the asset that will be available on the CI API as a result of the upload being completed.
	/// </summary>
	string? AssetId { get; set; }

	/// <summary>
	/// Sets the number of parts to fetch in a single request.
	/// </summary>
	public int FilePartBatchSize { get; set; }

	/// <summary>
	/// Current bytes per second (shorter measurement window).
	/// </summary>
	long BytesPerSecond { get; set; }

	/// <summary>
	/// Number of bytes uploaded per second (longer measurement window).
    /// </summary>
	long AverageBytesPerSecond { get; set; }


	/// <summary>
	/// Progress of the upload from 0 (0%) to 1 (100%).
	/// </summary>
	float Progress { get; set; }

	/// <summary>
	/// Size of the file being uploaded in bytes.
	/// </summary>
	public long FileSize { get; }

	/// <summary>
	/// The number of bytes uploaded so far.
	/// </summary>
	long UploadedBytes { get; set; }

	/// <summary>
	/// Path to the file on the current device
	/// </summary>
	string FilePath { get; set; }

	/// <summary>
	/// The number of parts the file has been split into. Calculated from the part size.
	/// </summary>
	int PartCount { get; set; }

	/// <summary>
	/// The size of a part in bytes
	/// </summary>
	long PartSize { get; set; }

	/// <summary>
	/// Uploads straight to S3 with caller-supplied credentials, without the asset start/complete
	/// endpoints, so no AssetId is resolved by this path.
	/// </summary>
	Task UploadDirectAsync(S3UploadCredentials credentials, CancellationToken cancellationToken);

	/// <summary>
	/// Upload a new CI asset to S3 via the /assets/start-upload and /assets/complete-upload endpoints
	/// </summary>
	/// <param name="request">The request containing all necessary information to create the asset</param>
	/// <param name="cancellationToken">Cancellation token</param>
	Task UploadAssetAsync(UploadAssetRequest request, CancellationToken cancellationToken);

	/// <summary>
	/// Resume an incomplete asset upload using the upload session ID
	/// </summary>
	/// <param name="request">The request containing all necessary information to create the asset</param>
	/// <param name="cancellationToken">Cancellation token</param>
	Task ResumeUploadAsync(ResumeUploadRequest request, CancellationToken cancellationToken);

	/// <summary>
	/// Pause the upload if it is currently in progress
	/// </summary>
	void Pause();

	/// <summary>
	/// Get the current upload speed
	/// </summary>
	/// <returns>The upload speed in bytes per second</returns>
	long GetUploadSpeed();

	/// <summary>
	/// Cancel the upload if it is not already completed. **NOTE** This will delete any metadata associated with the upload allowing it to be removed from memory.
	/// </summary>
	Task CancelAsync();
}
