using Amazon.S3;
using Amazon.S3.Model;
using CiApi.Models.UploadSessions;

namespace Application.Uploads.Services;

public class S3MultipartUploadService : IS3MultipartUploadService
{
    /// <summary>
    /// Initiates an S3 multipart upload for a single object key using the supplied session credentials.
    /// We use direct object key uploads to S3 buckets rather than going through the CI.API backend.
    /// Uploads go directly to the bucket associated with the CI server, rather than an intermediary endpoint.
    /// Learn more here: https://docs.aws.amazon.com/AmazonS3/latest/userguide/mpu-create-request.html 
    /// </summary>
    /// <param name="credentials">STS-style credentials scoped to the destination bucket.</param>
    /// <param name="key">The destination object key for the asset.</param>
    /// <param name="cancellationToken">Cancellation token for the S3 request.</param>
    /// <returns>The multipart upload id returned by S3.</returns>
    public async Task<string> InitiateMultipartUploadAsync(UploadSessionCredentials credentials, string key, CancellationToken cancellationToken)
    {
        // Both checks run before a client is built, so bad input never causes a network call.
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        using AmazonS3Client s3Client = new(credentials.AccessKeyId, credentials.SecretAccessKey, credentials.SessionToken, Amazon.RegionEndpoint.GetBySystemName(credentials.Region));

        InitiateMultipartUploadResponse response = await s3Client.InitiateMultipartUploadAsync(new InitiateMultipartUploadRequest
        {
            BucketName = credentials.Bucket,
            Key = key,
        }, cancellationToken);

        // An empty upload id is treated as a failure, because every later part upload and the
        // final completion would need it.
        if (string.IsNullOrWhiteSpace(response.UploadId))
        {
            throw new InvalidOperationException("S3 did not return a multipart upload id.");
        }

        return response.UploadId;
    }
}
