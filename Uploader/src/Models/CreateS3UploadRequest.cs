using Amazon.S3.Model;

namespace Uploader.Models;

/// <summary>
/// Inputs for starting an S3 direct upload.
/// </summary>
public class CreateS3UploadRequest
{
    public required string FilePath { get; set; }

    /// <summary>
    /// Initial credentials. Used as-is when <see cref="CredentialsProvider"/> is not set.
    /// </summary>
    public required S3UploadCredentials Credentials { get; set; }

    /// <summary>
    /// Optional provider invoked when the uploader needs AWS credentials for
    /// the S3 multipart lifecycle (part URL presigning, Complete/AbortMultipartUpload). The
    /// upload backend calls this freshly on each SDK operation rather than
    /// caching credentials, keeping long uploads resilient to credential expiry.
    /// </summary>
    public Func<CancellationToken, ValueTask<S3UploadCredentials>>? CredentialsProvider { get; set; }

    /// <summary>
    /// Defaults to a new GUID for each request.
    /// </summary>
    public string UploadId { get; set; } = Guid.NewGuid().ToString();
}
