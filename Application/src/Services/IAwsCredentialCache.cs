/*
 * Contract for upload session credentials kept per upload package id: Set stores them, and
 * GetOrRefreshAsync returns them or null.
 */
using CiApi.Models.UploadSessions;

namespace Application.Services;

public interface IAwsCredentialCache
{
    void Set(string uploadPackageId, UploadSessionCredentials credentials);
    Task<UploadSessionCredentials?> GetOrRefreshAsync(string uploadPackageId, CancellationToken cancellationToken);
}
