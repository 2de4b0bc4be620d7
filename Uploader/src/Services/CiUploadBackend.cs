/*
 * Adapts CiApiClient to ICiUploadBackend by forwarding each call, with the upload ID passed
 * through as the asset ID.
 */
using Amazon.S3.Model;
using Uploader.Models;
using Uploader.Services.Models;

namespace Uploader.Services;

internal class CiUploadBackend(CiApiClient ciApiClient) : ICiUploadBackend
{
    public Task<GetBatchUploadUrlsResponse?> GetBatchUploadUrlsAsync(
        string uploadId,
        GetBatchUploadUrlsRequest request,
        CancellationToken cancellationToken)
        => ciApiClient.GetBatchUploadUrlsAsync(uploadId, request, cancellationToken);

    public Task CompleteBatchAsync(
        string uploadId,
        CompleteBatchUploadRequest request,
        CancellationToken cancellationToken)
        => ciApiClient.CompleteBatchUploadAsync(uploadId, request, cancellationToken);

    /// <summary>
    /// The completedParts list is not forwarded; only the upload ID reaches the completion request.
    /// </summary>
    public Task CompleteUploadAsync(
        string uploadId,
        IReadOnlyList<PartETag> completedParts,
        CancellationToken cancellationToken)
        => ciApiClient.CompleteUploadAsync(uploadId, cancellationToken);

    public Task<AssetUploadResponse> CreateAssetForUploadAsync(
        CreateAssetForUploadRequest request,
        CancellationToken cancellationToken)
        => ciApiClient.CreateAssetForUploadAsync(request, cancellationToken);

    public Task<AssetUploadResponse> UploadToExistingAssetAsync(
        string assetId,
        CreateAssetForUploadRequest request,
        CancellationToken cancellationToken)
        => ciApiClient.UploadToExistingAssetAsync(assetId, request, cancellationToken);

    /// <summary>
    /// The cancellation token is not forwarded, so this token cannot cancel the asset delete.
    /// </summary>
    public Task CleanupAsync(
        string uploadId,
        CancellationToken cancellationToken)
        => ciApiClient.DeleteAssetAsync(uploadId);

    /// <summary>
    /// Completes at once and leaves the part, including its upload URL, unchanged.
    /// </summary>
    public Task RefreshPartUrlAsync(FilePart part, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
