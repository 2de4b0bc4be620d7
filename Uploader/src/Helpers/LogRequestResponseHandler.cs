/*
 * Wraps an HTTP client pipeline and writes debug logs for requests and responses whose URI begins
 * with one of two configured base URLs. Every request is passed to the inner handler unchanged.
 * SendAsync logs the request, forwards it, then logs the response, and skips both log steps for
 * other hosts. Request bodies are read whenever content is present, while response bodies are read
 * only for non-success status codes.
 */
using Microsoft.Extensions.Logging;
using Uploader.Services;

namespace Uploader.Helpers;

internal class LogRequestResponseHandler(UploaderConfiguration configuration, ILogger<CiUploader> uploadLogger)
    : DelegatingHandler
{
    private readonly UploaderConfiguration _configuration = configuration;
    private readonly ILogger<CiUploader> _uploadLogger = uploadLogger;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request is logged before it is forwarded, so its entry is written even if the send
        // then throws.
        await LogRequestAsync(request, cancellationToken);

        var response = await base.SendAsync(request, cancellationToken);

        await LogResponseAsync(response, request.RequestUri!, cancellationToken);

        return response;
    }

    private async Task LogRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only CIAPI and IO API requests are logged.
        if (!IsCiApiRequest(request)) return;

        // Stays null when the request has no content, so the log shows an empty body.
        string? requestBody = null;

        if (request.Content != null)
        {
            requestBody = await request.Content.ReadAsStringAsync(cancellationToken);
        }

        if (_uploadLogger.IsEnabled(LogLevel.Debug))
        {
            _uploadLogger.LogDebug("Request: {@Method} {@RequestUri}: {@Body}",
                request.Method,
                request.RequestUri,
                requestBody);
        }
    }

    private async Task LogResponseAsync(HttpResponseMessage response, Uri requestUri, CancellationToken cancellationToken)
    {
        if (!IsCiApiRequest(response.RequestMessage)) return;

        // Fetch the body only on non-2xx — the success path doesn't log it, and reading
        // the response stream for every IO/CI call on the upload hot path is wasted work.
        string? responseBody = null;
        if (!response.IsSuccessStatusCode)
        {
            responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        }

        if (_uploadLogger.IsEnabled(LogLevel.Debug))
        {
            _uploadLogger.LogDebug("Response from {@Method} {@RequestUri}: {@StatusCode} {@ReasonPhrase}. {@ResponseBody}",
                response.RequestMessage?.Method,
                requestUri,
                response.StatusCode,
                response.ReasonPhrase,
                responseBody);
        }
    }

    /// <summary>
    /// Matching is a case-insensitive prefix test on the absolute URI; a null request or a null URI
    /// yields false, so nothing is logged for it.
    /// </summary>
    private bool IsCiApiRequest(HttpRequestMessage? request)
    {
        var ioApiUri = _configuration.IoApiBaseUrl;
        var ciApiUri = _configuration.CiApiBaseUrl;

        // Either base URL matching is enough.
        return request?.RequestUri?.AbsoluteUri?.StartsWith(ciApiUri, StringComparison.OrdinalIgnoreCase) == true ||
               request?.RequestUri?.AbsoluteUri?.StartsWith(ioApiUri, StringComparison.OrdinalIgnoreCase) == true;
    }
}
