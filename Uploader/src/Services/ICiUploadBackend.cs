/*
 * Adds two asset calls to the shared backend operations, each returning an asset upload response.
 */
using Uploader.Services.Models;

namespace Uploader.Services;

/// <summary>Operations only the Collective Intelligence backend supports (multipart asset create/resume).</summary>
internal interface ICiUploadBackend : IUploadBackend
{
    Task<AssetUploadResponse> CreateAssetForUploadAsync(
        CreateAssetForUploadRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same request type as creation, but targets the existing asset named by assetId.
    /// </summary>
    Task<AssetUploadResponse> UploadToExistingAssetAsync(
        string assetId,
        CreateAssetForUploadRequest request,
        CancellationToken cancellationToken);
}
