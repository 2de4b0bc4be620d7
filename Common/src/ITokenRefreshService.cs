using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Checks the current access token and gets a new one when needed.
/// </summary>
public interface ITokenRefreshService
{
    /// <summary>
    /// Check if the current access token still works.
    /// </summary>
    bool IsTokenStillValid();

    /// <summary>
    /// Refresh the current access token.
    /// </summary>
    Task<string> RefreshAccessTokenAsync(CancellationToken cancellationToken = default);
}
