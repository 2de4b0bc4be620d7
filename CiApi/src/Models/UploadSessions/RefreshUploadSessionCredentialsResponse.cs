namespace CiApi.Models.UploadSessions;

/// <summary>
/// Response from refreshing upload session credentials
/// </summary>
public class RefreshUploadSessionCredentialsResponse
{
    /// <summary>
    /// Carries only the new credentials; the upload package id stays the one from the original
    /// session.
    /// </summary>
    public required UploadSessionCredentials Credentials { get; set; }
}
