/*
 * Handles a request to store a new access token by validating it and passing it to
 * ICredentialsService as a SetCredentialsRequest.
 */
using Application.Common.Interfaces;
using MediatR;

namespace Application.Helpers.Handlers;

public class SetNewLoginCredentialsRequest : IApplicationRequest
{
    public string AccessToken { get; set; }
    public string Id { get; set; }
}

public class SetNewLoginCredentialsRequestHandler : IRequestHandler<SetNewLoginCredentialsRequest>
{
    private readonly ICredentialsService _credService;

    public SetNewLoginCredentialsRequestHandler(ICredentialsService credService)
    {
        _credService = credService;
    }
    
    public Task Handle(SetNewLoginCredentialsRequest request, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace-only token throws before SetCredentials is called, so
        // nothing is stored for it.
        if (string.IsNullOrWhiteSpace(request.AccessToken))
        {
            throw new Exception("Access Token is required");
        }
        _credService.SetCredentials(new SetCredentialsRequest
        {
            AccessToken = request.AccessToken
        });
        // The work runs synchronously, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
