/*
 * Set once at initialization: AWS keys, an optional session token, region, bucket, object key, the
 * multipart upload id, and the part size and part count that fix each part's byte range.
 */
namespace Uploader.Models;

public class S3UploadCredentials
{
    public required string AccessKeyId { get; init; }

    public required string SecretAccessKey { get; init; }

    public string? SessionToken { get; init; }

    public required string Region { get; init; }

    public required string Bucket { get; init; }

    public required string Key { get; init; }

    public required string S3UploadId { get; init; }

    public required long PartSize { get; init; }

    public required int PartCount { get; init; }
}
