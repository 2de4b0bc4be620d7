using MediatR;

namespace Application.Users.Queries;

/// <summary>
/// Represents a user retrieved from the API or created in the local database.
/// </summary>
/// <param name="Id">The local database ID of the user.</param>
/// <param name="CiUserId">The ID of the user in the CI system.</param>
/// <param name="Name">The full name of the user.</param>
/// <param name="FirstName">The first name of the user.</param>
/// <param name="LastName">The last name of the user.</param>
/// <param name="Email">The email address of the user.</param>
public record UserDto(
	long Id,
	string CiUserId,
	string Name,
	string FirstName,
	string LastName,
	string Email
);

/// <summary>
/// Query to get or create a user based on the CI user ID.
/// </summary>
public class GetOrCreateUserQuery : IRequest<UserDto>
{
	/// <summary>
	/// The ID of the user in the CI system.
	/// </summary>
	public required string CiUserId { get; set; }

	/// <summary>
	/// The full name of the user.
	/// </summary>
	public required string Name { get; set; }

	/// <summary>
	/// The first name of the user.
	/// </summary>
	public required string FirstName { get; set; }

	/// <summary>
	/// The last name of the user.
	/// </summary>
	public string? LastName { get; set; }

	/// <summary>
	/// The email address of the user.
	/// </summary>
	public required string Email { get; set; }
}
