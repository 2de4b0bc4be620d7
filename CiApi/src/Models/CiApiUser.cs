namespace CiApi.Models;

/// <summary>
/// Represents a user from the CI API.
/// </summary>
/// <param name="Id">The unique identifier of the user in CI API.</param>
/// <param name="Name">The customizable display name of the user.</param>
/// <param name="FirstName">The first name of the user.</param>
/// <param name="LastName">The last name of the user.</param>
/// <param name="Email">The user's email address.</param>
public record CiApiUser(string Id, string Name, string FirstName, string LastName, string Email);
