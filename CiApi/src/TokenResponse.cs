namespace CiApi;

/// <summary>
/// Represents the response from the CI token endpoint.
/// </summary>
public class TokenResponse
{
    /// <summary>
    /// The access token for API authentication.
    /// </summary>
    public string access_token { get; set; }

    /// <summary>
    /// The refresh token to obtain new access tokens.
    /// </summary>
    public string refresh_token { get; set; }

    /// <summary>
    /// The number of seconds until the access token expires.
    /// </summary>
    public int expires_in { get; set; }
}
