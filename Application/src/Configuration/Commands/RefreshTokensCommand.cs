/*
 * Applies a refreshed CI token pair. It stores the access token with its expiry and the refresh
 * token on the current-user service, installs the access token on the CI client, and passes it to
 * the credentials service. Any failure is logged with the user's email and rethrown.
 */
using CiApi;
using Application.Common.Interfaces;
using Application.Users;
using MediatR;
using Microsoft.Extensions.Logging;

namespace Application.Configuration.Commands;

public class RefreshTokensCommand : IRequest
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    /// <summary>
    /// Lifetime of the new access token in seconds from now.
    /// </summary>
    public int TokenExpiresInSeconds { get; init; }
}

public class RefreshTokensCommandHandler(
    ICiApiClient ciApi,
    ICredentialsService credentialsService,
    ICurrentUser currentUser,
    ILogger<RefreshTokensCommandHandler> logger) : IRequestHandler<RefreshTokensCommand>
{
    public async Task Handle(RefreshTokensCommand request, CancellationToken cancellationToken)
    {
        try
        {
            currentUser.SetCiAccessToken(request.AccessToken, DateTime.UtcNow.AddSeconds(request.TokenExpiresInSeconds));
            currentUser.SetCiRefreshToken(request.RefreshToken);

            ciApi.SetAccessToken(request.AccessToken);
            // With ApplicationCredentialsService, this completes every GetAccessTokenAsync call
            // that is currently waiting, and with none waiting it has no effect.
            credentialsService.SetCredentials(new SetCredentialsRequest
            {
                AccessToken = request.AccessToken,
            });
            
            logger.LogInformation("Successfully refreshed CI access token for user {Email}", currentUser.GetUserEmail());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to refresh CI access token for user {Email}", currentUser.GetUserEmail());
            throw;
        }
    }
}
