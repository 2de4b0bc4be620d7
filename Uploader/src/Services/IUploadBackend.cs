/*
 * Declares the backend calls an upload session makes, keyed by upload id: fetching part URLs in
 * batches, confirming batches, and finishing or cleaning up the session, plus a refresh for one
 * part's URL.
 */
using Amazon.S3.Model;
using Uploader.Models;
using Uploader.Services.Models;

namespace Uploader.Services;

/// <summary>
/// Upload pipeline dependencies and how to talk to remote backends (CI Tasks, Collective Intelligence).
/// </summary>
internal interface IUploadBackend
{
    Task<GetBatchUploadUrlsResponse> GetBatchUploadUrlsAsync(
        string uploadId,
        GetBatchUploadUrlsRequest request,
        CancellationToken cancellationToken);

    Task CompleteBatchAsync(
        string uploadId,
        CompleteBatchUploadRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Receives the ETags of the uploaded parts, which S3 multipart completion needs to assemble
    /// the object.
    /// </summary>
    Task CompleteUploadAsync(
        string uploadId,
        IReadOnlyList<PartETag> completedParts,
        CancellationToken cancellationToken);

    Task CleanupAsync(
        string uploadId,
        CancellationToken cancellationToken);

    Task RefreshPartUrlAsync(
        FilePart part,
        CancellationToken cancellationToken);
}
