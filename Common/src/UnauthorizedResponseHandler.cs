/*
 * Sends requests with the current bearer token. When a matching request gets a 401 response, it
 * refreshes the token once and resends the request. Requests whose URL does not start with one of
 * the configured base URLs pass through untouched, and with no list configured every request is
 * handled. A static semaphore lets only one refresh run at a time across all instances, and a
 * per-instance counter caps refreshes until a non-401 response resets it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

public class UnauthorizedResponseHandler : DelegatingHandler
{
    private static readonly SemaphoreSlim _semaphore = new(1, 1);

    private readonly IAccessTokenAccessor _tokenAccessor;
    private readonly ITokenRefreshService _tokenRefreshService;
    private readonly int _maxTokenRefreshAttempts;
    private readonly ILogger<UnauthorizedResponseHandler> _logger;
    private readonly IReadOnlyList<string>? _authorizedBaseUrls;

    /// <summary>
    /// The number of refreshes since the last non-401 response seen by this instance.
    /// </summary>
    private int _tokenRefreshAttempts;

    public UnauthorizedResponseHandler(
        IAccessTokenAccessor tokenAccessor,
        ITokenRefreshService tokenRefreshService,
        int maxTokenRefreshAttempts,
        ILogger<UnauthorizedResponseHandler> logger,
        IReadOnlyList<string>? authorizedBaseUrls = null)
    {
        _tokenAccessor = tokenAccessor;
        _tokenRefreshService = tokenRefreshService;
        _maxTokenRefreshAttempts = maxTokenRefreshAttempts;
        _logger = logger;
        _authorizedBaseUrls = authorizedBaseUrls;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        if (!IsAuthorizedRequest(request))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        SetAuthorizationHeader(request);

        var response = await base.SendAsync(request, cancellationToken);

        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            Interlocked.Exchange(ref _tokenRefreshAttempts, 0);
            return response;
        }

        // Example: with a maximum of 3, after three refreshes with no success in between, the next
        // 401 response is returned to the caller.
        if (_tokenRefreshAttempts >= _maxTokenRefreshAttempts)
        {
            _logger.LogError("Max token refresh attempts reached. Aborting.");
            return response;
        }

        await RefreshTokenAsync(cancellationToken);
        // The same request object is resent with the new header, and the second response is
        // returned even if it is 401 again.
        SetAuthorizationHeader(request);

        return await base.SendAsync(request, cancellationToken);
    }

    private async Task RefreshTokenAsync(CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // A caller that waited on the semaphore skips the refresh when another caller has
            // already obtained a valid token.
            if (_tokenRefreshService.IsTokenStillValid())
            {
                return;
            }

            _tokenRefreshAttempts++;

            _logger.LogWarning(
                "Refreshing access token. Attempt {Attempt} of {Max}.",
                _tokenRefreshAttempts,
                _maxTokenRefreshAttempts);

            var newToken = await _tokenRefreshService.RefreshAccessTokenAsync(cancellationToken);
            _tokenAccessor.Set(newToken);

            _logger.LogInformation("Access token refreshed successfully.");
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private void SetAuthorizationHeader(HttpRequestMessage request)
    {
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", _tokenAccessor.Current);
    }

    private bool IsAuthorizedRequest(HttpRequestMessage request)
    {
        // Matching is a case-insensitive prefix test on the absolute URI; a request with no URI is
        // not handled.
        if (_authorizedBaseUrls == null || _authorizedBaseUrls.Count == 0)
        {
            return true;
        }

        var uri = request.RequestUri?.AbsoluteUri;
        return uri != null && _authorizedBaseUrls.Any(baseUrl =>
            uri.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase));
    }
}
