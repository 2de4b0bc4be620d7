/*
 * Wraps each outgoing API call in a message handler that logs and converts failures. A successful
 * response gets a debug log line and is returned. A 401 response is returned untouched, with no
 * log and no exception. Any other non-success status goes to HandleFailedRequest, which logs it
 * and throws a CiApiException built from the response body, unless the URI is a bulk details call.
 * Exceptions raised while sending are also logged through HandleFailedRequest before being
 * rethrown.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text.Json;

namespace CiApi.Http;

internal class HttpErrorHandler : DelegatingHandler
{
    private readonly IHostEnvironment _environment;
    private readonly ILogger<HttpErrorHandler> _logger;

    public HttpErrorHandler(IHostEnvironment environment, ILogger<HttpErrorHandler> logger)
    {
        _environment = environment;
        _logger = logger;
    }

    /// <summary>
    /// The filter skips CiApiException, so a CiApiException thrown by HandleFailedRequest inside
    /// the try propagates unchanged instead of being logged again by the catch block.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage? response = null;

        try
        {
            response = await base.SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                await LogSuccessfulRequest(request, response, cancellationToken);
            }
            else if (!IsUnauthorizedResponse(response))
            {
                await HandleFailedRequest(request, response, cancellationToken);
            }

            return response;
        }
        catch (Exception ex) when (ex is not CiApiException)
        {
            // Response is still null when base.SendAsync itself threw, so the log shows no status.
            // If HandleFailedRequest throws its own CiApiException, that replaces the original
            // exception and the rethrow is not reached.
            await HandleFailedRequest(request, response, cancellationToken);
            throw;
        }
    }

    private Task LogSuccessfulRequest(HttpRequestMessage request, HttpResponseMessage response, CancellationToken cancellationToken)
    {
        _logger.LogDebug(
            "🌐 Ci API Request: {@Method} {@Uri} - {@StatusCode}",
            request.Method,
            request.RequestUri,
            response.StatusCode);

        return Task.CompletedTask;
    }

    private async Task HandleFailedRequest(HttpRequestMessage request, HttpResponseMessage? response, CancellationToken cancellationToken)
    {
        // Development and Staging also log the request body; other environments log only the
        // response body.
        var isDevOrStaging = _environment.IsDevelopment() || _environment.IsStaging();
        string? responseContent = null;

        // Try to read the response content
        if (response?.Content != null)
        {
            responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
        }

        // Log the error with appropriate detail level
        if (!isDevOrStaging)
        {
            _logger.LogError(
                "❌ Ci API Failed Request: {@Method} {@Uri} - {@StatusCode} - Response: {@ResponseContent}",
                request.Method,
                request.RequestUri,
                response?.StatusCode,
                responseContent);
        }
        else
        {
            string? requestContent = null;
            if (request.Content != null)
            {
                requestContent = await request.Content.ReadAsStringAsync(cancellationToken);
            }

            _logger.LogError(
                "❌ Ci API Failed Request: {@Method} {@Uri} - {@StatusCode} - Request: {@RequestContent} - Response: {@ResponseContent}",
                request.Method,
                request.RequestUri,
                response?.StatusCode,
                requestContent,
                responseContent);
        }

        // Check if we should throw an exception
        if (!ShouldThrowException(request))
        {
            // For bulk details URIs the failure is only logged, so the caller gets the non-success
            // response back, or the original exception is rethrown.
            return;
        }

        // Attempt to deserialize error response and throw CiApiException
        if (string.IsNullOrWhiteSpace(responseContent))
        {
            // With no body to parse, the message carries only the status. For example, 404 gives
            // "Request failed with status code 404 (NotFound)." and a null response gives code 0
            // with empty parentheses.
            throw new CiApiException($"Request failed with status code {(int)(response?.StatusCode ?? 0)} ({response?.StatusCode}).")
            {
                HttpStatusCode = response?.StatusCode
            };
        }

        // Null when the body is not valid JSON for the error DTO, or when it is the JSON literal
        // null.
        var errorDto = TryDeserializeErrorResponse(responseContent);
        throw CiApiException.FromErrorResponse(errorDto, response?.StatusCode);
    }

    private bool ShouldThrowException(HttpRequestMessage request)
    {
        var uri = request.RequestUri?.ToString();

        // A request without a URI cannot match the bulk exclusions, so it defaults to throwing.
        if (string.IsNullOrWhiteSpace(uri))
        {
            return true;
        }

        // Don't throw for bulk operations where some items may fail
        return !uri.Contains("assets/details/bulk") && !uri.Contains("folders/details/bulk");
    }

    private bool IsUnauthorizedResponse(HttpResponseMessage response)
    {
        return response.StatusCode == HttpStatusCode.Unauthorized;
    }

    private CiApiErrorDto? TryDeserializeErrorResponse(string responseContent)
    {
        try
        {
            return JsonSerializer.Deserialize<CiApiErrorDto>(responseContent, _jsonOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to deserialize error response content: {@ResponseContent}", responseContent);
            return null;
        }
    }

    /// <summary>
    /// One static instance is shared by every handler; case-insensitive matching binds JSON
    /// property names to DTO members whatever their letter case.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
