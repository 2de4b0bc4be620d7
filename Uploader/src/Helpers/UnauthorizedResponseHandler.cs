using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Uploader.Helpers;

/// <summary>
/// Adds the bearer token to IO API requests and renews it on a 401, within the configured attempt
/// limit.
/// </summary>
public class UnauthorizedResponseHandler : DelegatingHandler
{
    private UploaderConfiguration _configuration;
    private readonly int _maxTokenRefreshAttempts;
    private readonly ILogger<CiUploader> _uploadLogger;
    /// <summary>
    /// Static, so token refreshes are serialized across every instance of this handler, while the
    /// refresh time and attempt count belong to each instance.
    /// </summary>
    private static readonly SemaphoreSlim RefreshAccessTokenSemaphore = new(1, 1);
    private int _tokenRefreshAttempts;
    private DateTime? _lastTokenRefreshTime;

    public UnauthorizedResponseHandler(UploaderConfiguration configuration, int maxTokenRefreshAttempts, ILogger<CiUploader> uploadLogger)
    {
        _configuration = configuration;
        _maxTokenRefreshAttempts = maxTokenRefreshAttempts;
        _uploadLogger = uploadLogger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Return early if the request is not an IO API request
        if (!IsIoApiRequest(request))
        {
            return await base.SendAsync(request, cancellationToken);
        }

        SetAuthorizationHeader(request);
        var response = await base.SendAsync(request, cancellationToken);

        // Return early if the response is not unauthorized
        if (!IsUnauthorizedResponse(response))
        {
            // Any response other than 401 resets the counter, so the limit applies only to
            // consecutive renewals.
            Interlocked.Exchange(ref _tokenRefreshAttempts, 0);
            return response;
        }

        // Return early if token refresh is not implemented
        var refreshToken = _configuration.RefreshAccessToken;
        if (refreshToken == null)
        {
            _uploadLogger.LogError("No refresh token function provided. Cannot renew access token.");
            return response;
        }

        // Return early if the max number of token refresh attempts is reached
        if (_tokenRefreshAttempts >= _maxTokenRefreshAttempts)
        {
            _uploadLogger.LogError("Max number of token renewal attempts reached. Aborting request.");
            return response;
        }

        // Renew access token and retry the request
        _uploadLogger.LogInformation("Unauthorized response received. Renewing access token.");
        var accessToken = await RefreshAccessToken(refreshToken, cancellationToken);
        _configuration.AccessToken = accessToken;
        SetAuthorizationHeader(request);
        // Retried only once. If this response is also 401, it is returned as is.
        response = await base.SendAsync(request, cancellationToken);

        return response;
    }

    private async Task<string?> RefreshAccessToken(Func<Task<string>> refreshTokenFunc, CancellationToken cancellationToken)
    {
        await RefreshAccessTokenSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Return up-to-date token if refresh is currently in progress
            if (HasRefreshedAccessTokenRecently())
            {
                return _configuration.AccessToken;
            }

            // Counted before the call, so a refresh function that throws still uses up an attempt.
            // The exception then reaches the caller after the semaphore is released.
            _tokenRefreshAttempts++;

            _uploadLogger.LogWarning($"Refreshing access token. Attempt {_tokenRefreshAttempts} of {_maxTokenRefreshAttempts}.");
            var updatedAccessToken = await refreshTokenFunc();
            _uploadLogger.LogWarning("Access token refreshed successfully.");

            // Set only after a successful refresh, so a failed refresh does not start the
            // five-minute window.
            _lastTokenRefreshTime = DateTime.UtcNow;
            return updatedAccessToken;
        }
        finally
        {
            RefreshAccessTokenSemaphore.Release();
        }
    }

    /// <summary>
    /// Determines whether the access token has been refreshed within the last 5 minutes.
    /// </summary>
    /// <returns>
    /// Returns true if the access token was refreshed within the last 5 minutes; otherwise, false.
    /// </returns>
    private bool HasRefreshedAccessTokenRecently()
    {
        if (_lastTokenRefreshTime == null)
        {
            return false;
        }

        var timeSinceLastRefresh = DateTime.UtcNow - _lastTokenRefreshTime.Value;
        return timeSinceLastRefresh < TimeSpan.FromMinutes(5);
    }

    private void SetAuthorizationHeader(HttpRequestMessage request)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _configuration.AccessToken);
    }

    private bool IsIoApiRequest(HttpRequestMessage request)
    {
        var baseUrl = _configuration.IoApiBaseUrl;
        // Case-insensitive prefix match on the absolute URI. A request without a URI is passed
        // through without a token.
        return request.RequestUri?.AbsoluteUri.StartsWith(baseUrl, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private static bool IsUnauthorizedResponse(HttpResponseMessage response)
    {
        return response.StatusCode == HttpStatusCode.Unauthorized;
    }
}
