using Application.Common.Interfaces;
using Application.Users;

namespace Application.Services;

/// <summary>
/// Checks the validity of the current access token and obtains a refreshed one from the credentials service.
/// </summary>
public class TokenRefreshService(
    ICredentialsService credentialsService,
    ICurrentUser currentUser) : ITokenRefreshService
{
    /// <summary>
    /// Returns whether the current access token has not reached its UTC expiration time.
    /// </summary>
    /// <returns>True when an expiry exists and is later than the current UTC time; otherwise false.</returns>
    public bool IsTokenStillValid()
    {
        // A missing expiry counts as invalid. The comparison is made in UTC, so the stored expiry
        // is expected to be in UTC as well.
        return currentUser.AccessTokenExpiresAt is { } expiresAt && expiresAt > DateTime.UtcNow;
    }

    /// <summary>
    /// Obtains the access token from the credentials service.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the credentials request.</param>
    /// <returns>The access token returned by the credentials service, or null when none is available.</returns>
    public async Task<string?> RefreshAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        // This does not check or update the current user's expiry. Callers deal with the returned
        // token, which may be null.
        return await credentialsService.GetAccessTokenAsync(cancellationToken);
    }
}
