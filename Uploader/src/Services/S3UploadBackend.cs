/*
 * Runs an upload directly against an S3 multipart upload. Part slots are computed locally from the
 * part size and count in the initial credentials. Each part's PUT URL is presigned separately by
 * RefreshPartUrlAsync. Completion requires an ETag for every part from 1 to PartCount and sends
 * them in order to CompleteMultipartUpload, while CleanupAsync aborts the upload. Each S3 call
 * asks the credentials provider again rather than reusing earlier credentials.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Uploader.Helpers;
using Uploader.Models;
using Uploader.Services.Models;

namespace Uploader.Services;

/// <summary>
/// Upload backend for S3 direct uploads.
/// Part URLs are presigned locally for HTTP PUT, and the multipart lifecycle
/// (CompleteMultipartUpload, AbortMultipartUpload) is driven by the AWS SDK directly.
/// A fresh AmazonS3Client is constructed per operation, scoped to the current credentials.
/// </summary>
internal class S3UploadBackend : IUploadBackend
{
    /// <summary>
    /// A presigned URL expires 15 minutes after RefreshPartUrlAsync creates it, so a part whose
    /// upload starts later needs another refresh.
    /// </summary>
    private static readonly TimeSpan UrlExpiry = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Slot layout always uses the part size and count from these credentials, even when the
    /// provider later returns different ones.
    /// </summary>
    private readonly S3UploadCredentials _initialCredentials;
    private readonly long _fileSize;
    private readonly Func<CancellationToken, ValueTask<S3UploadCredentials>> _credentialsProvider;
    private readonly Func<S3UploadCredentials, IAmazonS3> _s3ClientFactory;

    public S3UploadBackend(
        S3UploadCredentials credentials,
        long fileSize,
        Func<CancellationToken, ValueTask<S3UploadCredentials>>? credentialsProvider = null,
        Func<S3UploadCredentials, IAmazonS3>? s3ClientFactory = null)
    {
        _initialCredentials = credentials;
        _fileSize = fileSize;
        // Without a provider, every call returns the initial credentials.
        _credentialsProvider = credentialsProvider ?? (_ => ValueTask.FromResult(credentials));
        // A caller can inject a client factory; the default builds an AmazonS3Client from the
        // credentials.
        _s3ClientFactory = s3ClientFactory ?? CreateS3Client;
    }

    public Task<GetBatchUploadUrlsResponse> GetBatchUploadUrlsAsync(
        string uploadId,
        GetBatchUploadUrlsRequest request,
        CancellationToken cancellationToken)
    {
        // Returns placeholder slots without upload URLs; the URLs are presigned
        // per part through RefreshPartUrlAsync.
        var parts = request.PartNumbers.Select(partNumber =>
        {
            // Example: PartSize 5,242,880, PartCount 3 and fileSize 12,000,000 put part 3 at
            // offset 10,485,760 with size 1,514,240, ending at 11,999,999. A part number outside
            // 1..PartCount throws ArgumentOutOfRangeException from CalculatePartSize.
            var partStartOffset = (partNumber - 1) * _initialCredentials.PartSize;
            var partSize = FilePartHelper.CalculatePartSize(_initialCredentials.PartSize, _fileSize, partNumber, _initialCredentials.PartCount);
            return new UploadPartInfo
            {
                PartNumber = partNumber,
                UploadUrl = null,
                StartOffset = partStartOffset,
                EndOffset = partStartOffset + partSize - 1,
                Size = partSize,
            };
        }).ToList();

        return Task.FromResult(new GetBatchUploadUrlsResponse { Parts = parts });
    }

    /// <summary>
    /// Presigns a fresh PUT URL for the part using the current credentials.
    /// </summary>
    public async Task RefreshPartUrlAsync(FilePart part, CancellationToken cancellationToken)
    {
        var freshCredentials = await GetCredentialsAsync(cancellationToken);

        // The client is disposed when the method returns; the URL string has already been computed
        // by then.
        using var s3Client = _s3ClientFactory(freshCredentials);

        var presignRequest = CreatePresignRequest(
            freshCredentials,
            part,
            DateTime.UtcNow.Add(UrlExpiry));

        part.UploadUrl = s3Client.GetPreSignedURL(presignRequest);
    }

    /// <summary>
    /// Nothing to do per batch for S3 direct uploads.
    /// </summary>
    public Task CompleteBatchAsync(
        string uploadId,
        CompleteBatchUploadRequest request,
        CancellationToken cancellationToken)
    {
        // Completes at once and ignores both uploadId and request.
        return Task.CompletedTask;
    }

    public async Task CompleteUploadAsync(
        string uploadId,
        IReadOnlyList<PartETag> completedParts,
        CancellationToken cancellationToken)
    {
        // The uploadId argument is not used here; bucket, key and S3 upload id all come from the
        // credentials.
        var credentials = await GetCredentialsAsync(cancellationToken);
        // Validation runs before any client is created, so missing ETags throw without a call to
        // S3; the expected count comes from the freshly fetched credentials.
        var normalizedParts = ValidateAndNormalizeCompletedParts(completedParts, credentials.PartCount);

        using var s3Client = _s3ClientFactory(credentials);

        var s3Request = new CompleteMultipartUploadRequest
        {
            BucketName = credentials.Bucket,
            Key = credentials.Key,
            UploadId = credentials.S3UploadId,
            PartETags = normalizedParts
        };

        await s3Client.CompleteMultipartUploadAsync(s3Request, cancellationToken);
    }

    /// <summary>
    /// Aborts the S3 multipart upload.
    /// </summary>
    public async Task CleanupAsync(string uploadId, CancellationToken cancellationToken)
    {
        // The abort targets the S3 upload id held in the credentials, not the uploadId argument.
        var credentials = await GetCredentialsAsync(cancellationToken);

        using var s3Client = _s3ClientFactory(credentials);

        var abortRequest = new AbortMultipartUploadRequest
        {
            BucketName = credentials.Bucket,
            Key = credentials.Key,
            UploadId = credentials.S3UploadId
        };

        await s3Client.AbortMultipartUploadAsync(abortRequest, cancellationToken);
    }

    private async ValueTask<S3UploadCredentials> GetCredentialsAsync(CancellationToken cancellationToken)
    {
        var credentials = await _credentialsProvider(cancellationToken);
        // A null result throws here instead of reaching the client factory.
        return credentials ?? throw new InvalidOperationException("The S3 credentials provider returned null credentials.");
    }

    private static IAmazonS3 CreateS3Client(S3UploadCredentials credentials)
    {
        return new AmazonS3Client(
            credentials.AccessKeyId,
            credentials.SecretAccessKey,
            credentials.SessionToken,
            Amazon.RegionEndpoint.GetBySystemName(credentials.Region));
    }

    internal static GetPreSignedUrlRequest CreatePresignRequest(
        S3UploadCredentials credentials,
        FilePart part,
        DateTime expires)
    {
        return new GetPreSignedUrlRequest
        {
            BucketName = credentials.Bucket,
            Key = credentials.Key,
            Verb = HttpVerb.PUT,
            UploadId = credentials.S3UploadId,
            PartNumber = part.PartNumber,
            ContentType = "application/octet-stream",
            Expires = expires
        };
    }

    private static List<PartETag> ValidateAndNormalizeCompletedParts(
        IReadOnlyList<PartETag> completedParts,
        int expectedPartCount)
    {
        // Blank ETags are dropped, and for a repeated part number the first entry wins. Example:
        // [(1,"a"), (1,"b"), (2," ")] gives {1: "a"}.
        var partsByNumber = completedParts
            .Where(part => !string.IsNullOrWhiteSpace(part.ETag))
            .GroupBy(part => part.PartNumber)
            .ToDictionary(group => group.Key, group => group.First().ETag);

        // With an expected count of 2, the example above yields [2], and the exception message
        // lists "2".
        var missingPartNumbers = Enumerable.Range(1, expectedPartCount)
            .Where(partNumber => !partsByNumber.ContainsKey(partNumber))
            .ToList();

        if (missingPartNumbers.Count > 0)
        {
            throw new InvalidOperationException(
                $"Cannot complete S3 multipart upload because {missingPartNumbers.Count} of {expectedPartCount} completed part ETags are missing. Missing part numbers: {string.Join(", ", missingPartNumbers)}.");
        }

        // The result is ordered 1..expectedPartCount; entries with part numbers above that count
        // are left out.
        return Enumerable.Range(1, expectedPartCount)
            .Select(partNumber => new PartETag(partNumber, NormalizeETag(partsByNumber[partNumber])))
            .ToList();
    }

    private static string NormalizeETag(string eTag)
    {
        var normalized = eTag.Trim();

        // An already quoted value is kept as is; otherwise stray quotes are trimmed and the value
        // is wrapped, so a becomes "a" and "a also becomes "a".
        return normalized.StartsWith("\"") && normalized.EndsWith("\"")
            ? normalized
            : $"\"{normalized.Trim('"')}\"";
    }
}
