/*
 * An HTTP message handler that adds the accessor's current token as a Bearer Authorization header
 * to each request, then passes the request down the handler chain.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

public sealed class BearerTokenHandler : DelegatingHandler
{
    private readonly IAccessTokenAccessor _tokenAccessor;
    private readonly ILogger<BearerTokenHandler> _logger;

    public BearerTokenHandler(
        IAccessTokenAccessor tokenAccessor,
        ILogger<BearerTokenHandler> logger)
    {
        _tokenAccessor = tokenAccessor;
        _logger = logger;
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var token = _tokenAccessor.Current;
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
        }
        else
        {
            // A null, empty or whitespace token fails the call with an exception instead of
            // sending the request without credentials.
            _logger.LogWarning("No access token present in AccessTokenAccessor.");
            throw new InvalidOperationException("No access token present.");
        }

        return base.SendAsync(request, cancellationToken);
    }
}
