/*
 * Sets the app up for a CI user from a new token pair. The handler installs the access token on
 * the CI client, fetches the CI account and maps it to a local user, and stores the user and both
 * tokens on the current-user service. It then points the app configuration row at that user and
 * sends the watch-folder initialisation command. Validation requires both tokens to be non-empty,
 * and the expiry seconds are not checked.
 */
using Application.Common.Interfaces;
using Application.Users;
using Application.Batches.Commands;
using Application.Users.Queries;
using Ardalis.GuardClauses;
using CiApi;
using Domain.Entities;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Configuration.Commands;

public class ConfigureAppCommand : IRequest<UserDto>
{
    public string CiAccessToken { get; set; }
    public string CiRefreshToken { get; set; }
    /// <summary>
    /// This is the number of seconds from now until the access token expires, and it is turned into
    /// an absolute UTC time.
    /// </summary>
    public int TokenExpiresInSeconds { get; set; }
}

public class ConfigureAppCommandValidator : AbstractValidator<ConfigureAppCommand>
{
    public ConfigureAppCommandValidator()
    {
        RuleFor(x => x.CiAccessToken).NotEmpty().WithMessage("CI Access Token is required.");
        RuleFor(x => x.CiRefreshToken).NotEmpty().WithMessage("CI Refresh Token is required.");
    }
}

public class ConfigureAppCommandHandler(
    ICiApiClient ciApi,
    ICurrentUser currentUser,
    IMediator mediator,
    IApplicationDbContext context,
    ILogger<ConfigureAppCommandHandler> logger) : IRequestHandler<ConfigureAppCommand, UserDto>
{
    public async Task<UserDto> Handle(ConfigureAppCommand request, CancellationToken cancellationToken)
    {
        // The token is set before the CI user lookup so that call can use it.
        ciApi.SetAccessToken(request.CiAccessToken);

        var ciUser = await ciApi.GetCurrentUserAsync(cancellationToken);
        
        // A MediatR query maps the CI account to a local UserDto, using the CI id and profile
        // fields.
        var user = await mediator.Send(new GetOrCreateUserQuery()
        {
            CiUserId = ciUser.Id,
            Name = ciUser.Name, FirstName = ciUser.FirstName, LastName = ciUser.LastName, Email = ciUser.Email
        }, cancellationToken);
        
        logger.LogInformation("Configuration: Loading user {0}", user.Email?.ToLower());
        
        currentUser.SetUser(user);
        // For example, 3600 gives an expiry one hour after now in UTC, and 0 gives an expiry of
        // now.
        currentUser.SetCiAccessToken(request.CiAccessToken, DateTime.UtcNow.AddSeconds(request.TokenExpiresInSeconds));
        currentUser.SetCiRefreshToken(request.CiRefreshToken);
        
        // The configuration is saved before the watch-folder command is sent, so the database
        // already names this user when that command runs.
        await SetOrUpdateAppConfiguration(user, cancellationToken); 
        await mediator.Send(new InitializeWatchFoldersCommand(), cancellationToken);
        
        return user;
    }

    private async Task SetOrUpdateAppConfiguration(UserDto userDto, CancellationToken cancellationToken)
    {
        // The user id from the query result must exist in Users. Otherwise NotFoundException is
        // thrown and nothing is saved.
        var user = await context.Users.FindAsync([userDto.Id], cancellationToken);
        if (user is null)
        {
            throw new NotFoundException(userDto.Id.ToString(), nameof(User));
        }
        
        // Only the row with the lowest Id is used, and a row is created when none exists yet.
        var appConfiguration = await context.AppConfigurations
            .OrderBy(configuration => configuration.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (appConfiguration is null)
        {
            appConfiguration = new AppConfiguration()
            {
                CurrentUserId = user.Id,
                CurrentUser = user,
            };
            context.AppConfigurations.Add(appConfiguration);
        }
        else
        {
            appConfiguration.CurrentUserId = user.Id;
            appConfiguration.CurrentUser = user;
        }
        
        // One save covers both the insert case and the update case.
        await context.SaveChangesAsync(cancellationToken);
    }
}
