using Application.Users.Queries;

namespace Application.Users;

/// <summary>
/// Simple service to hold the logged in user's details for the duration of the session.
/// </summary>
public class CurrentUser : ICurrentUser
{
	private string? _ciAccessToken;
	private string? _ciRefreshToken;

	/// <inheritdoc/>
	public UserDto? User { get; private set; }

	/// <inheritdoc/>
	public DateTime? AccessTokenExpiresAt { get; private set; }

	/// <inheritdoc/>
	public void SetUser(UserDto user)
	{
		User = user;
	}

	/// <inheritdoc/>
	public string GetCiAccessToken()
	{
		// A null token throws rather than returning null, so callers must set the token first; an
		// empty string is returned as is.
		if (this._ciAccessToken == null)
			throw new InvalidOperationException("CI Access Token has not been set.");

		return this._ciAccessToken;
	}

	/// <inheritdoc/>
	public void SetCiAccessToken(string accessToken, DateTime? expiresAt = null)
	{
		// Setting a token without an expiry clears any previous expiry, so AccessTokenExpiresAt is
		// always from the latest call.
		_ciAccessToken = accessToken;
		AccessTokenExpiresAt = expiresAt;
	}

	/// <inheritdoc/>
	public string GetCiRefreshToken()
	{
		// Throws until SetCiRefreshToken has been called at least once in the session.
		if (this._ciRefreshToken == null)
			throw new InvalidOperationException("CI Refresh Token has not been set.");

		return this._ciRefreshToken;
	}

	/// <inheritdoc/>
	public void SetCiRefreshToken(string refreshToken)
	{
		_ciRefreshToken = refreshToken;
	}

	/// <inheritdoc/>
	public long? GetUserId() => User?.Id;

	/// <inheritdoc/>
	public bool HasUser() => User != null;
}
