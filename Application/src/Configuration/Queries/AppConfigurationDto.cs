/*
 * Carries the user that the app configuration currently points at.
 */
using Application.Users.Queries;

namespace Application.Configuration.Queries;

public record AppConfigurationDto(UserDto CurrentUser);
