using Application.Users.Queries;

namespace Application.Users;

/// <summary>
/// Holds the signed-in user and CI tokens for the session; the token getters throw when unset,
/// while User, GetUserId and GetUserEmail return null when no user has been set.
/// </summary>
public interface ICurrentUser
{
	/// <summary>
	/// The user currently logged in.
	/// </summary>
	UserDto? User { get; }

	/// <summary>
	/// The time at which the CiAccessToken expires.
	/// </summary>
	DateTime? AccessTokenExpiresAt { get; }

	/// <summary>
	/// Assign the user logged in to the current session.
	/// </summary>
	void SetUser(UserDto user);

	/// <summary>
	/// Gets the CiAccessToken for the current session.
	/// If the token does not exist, then an exception is thrown.
	/// </summary>
	/// <returns></returns>
	string GetCiAccessToken();

	/// <summary>
	/// Sets the CiAccessToken for the current session.
	/// </summary>
	void SetCiAccessToken(string accessToken, DateTime? expiresAt = null);


	/// <summary>
	/// Gets the RefreshToken for the current session.
	/// </summary>
	string GetCiRefreshToken();

	/// <summary>
	/// Sets the RefreshToken for the current session.
	/// </summary>
	void SetCiRefreshToken(string refreshToken);

	/// <summary>
	/// The ID of the user currently logged in.
	/// </summary>
	/// <returns></returns>
	long? GetUserId();

	/// <summary>
	/// The email of the user currently logged in.
	/// </summary>
	/// <returns></returns>
	string? GetUserEmail() => User?.Email;

	/// <summary>
	/// Returns true if a user is logged in.
	/// </summary>
	/// <returns></returns>
	bool HasUser();
}
