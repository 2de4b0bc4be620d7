/*
 * Contract that starts an S3 multipart upload for an object key, using session credentials, and
 * returns a string.
 */
using CiApi.Models.UploadSessions;

namespace Application.Uploads.Services;

public interface IS3MultipartUploadService
{
    Task<string> InitiateMultipartUploadAsync(UploadSessionCredentials credentials, string key, CancellationToken cancellationToken);
}
