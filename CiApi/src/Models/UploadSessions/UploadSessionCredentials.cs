/*
 * Every member is required, so constructing or deserializing without the key pair, session token,
 * bucket, region, prefix or expiry fails.
 */
namespace CiApi.Models.UploadSessions;

/// <summary>
/// Temporary AWS credentials for uploading to S3
/// </summary>
public class UploadSessionCredentials
{
    public required string AccessKeyId { get; set; }
    public required string SecretAccessKey { get; set; }
    public required string SessionToken { get; set; }
    public required DateTime ExpiresOn { get; set; }
    public required string Bucket { get; set; }
    public required string Region { get; set; }
    public required string Prefix { get; set; }
}
