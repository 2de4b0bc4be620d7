/*
 * Answers a GetCredentialsRequest with the access token fetched from the credentials service,
 * wrapped in a SetCredentialsResponse; the request's Id plays no part.
 */
using Application.Common.Interfaces;
using MediatR;

namespace Application.Uploads.Handlers;

public class SetCredentialsResponse : IApplicationResponse
{
    public string? AccessToken { get; set; }
}

public class GetCredentialsRequest : IApplicationRequest<SetCredentialsResponse>
{
    public string? Id { get; set; }
}

public class GetCredentialsRequestHandler(
    ICredentialsService credentialsService
    )
    : IRequestHandler<GetCredentialsRequest, SetCredentialsResponse>
{
    public async Task<SetCredentialsResponse> Handle(GetCredentialsRequest request, CancellationToken cancellationToken)
    {
        // The token is passed through unchanged with no check here, so a null from the service
        // gives a response with a null AccessToken.
        var accessToken = await credentialsService.GetAccessTokenAsync();

        return new SetCredentialsResponse()
        {
            AccessToken = accessToken
        };
    }

}
