namespace CiApi;

/// <summary>
/// Configuration settings for the CI API client.
/// </summary>
public class CiApiClientConfiguration
{
    /// <summary>
    /// The base URL for the CI API endpoints.
    /// </summary>
    public string BaseUrl { get; set; }

    /// <summary>
    /// The Frame.io access token for API authentication.
    /// </summary>
    public string CiAccessToken { get; set; }
}
