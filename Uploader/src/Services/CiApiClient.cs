/*
 * Sends the upload API's HTTP calls: starting a multipart upload on a new or existing asset,
 * requesting upload URLs for a batch of parts, completing a batch or the whole upload, and
 * deleting an asset. Each public method goes through a private send helper that builds an absolute
 * URI from one of two base URLs, attaches the current bearer token and sends through the shared
 * HttpClient. The POST calls go to the IO base URL, while DELETE goes to the CI base URL. A
 * non-success status never comes back as a response: the helper turns it into a CiApiException, or
 * a subclass chosen by the body's error code, and throws it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Uploader.Exceptions;
using Uploader.Services.Models;

namespace Uploader.Services;

/// <summary>
/// Both base URLs are joined to relative paths with a single slash, so a base ending in a slash
/// would put a double slash into every request URI.
/// </summary>
internal class CiApiClient(
    HttpClient httpClient,
    string ioApiBaseUrl,
    string ciApiBaseUrl,
    IAccessTokenAccessor tokenAccessor,
    ILogger<CiUploader> logger)
{
    public async Task<AssetUploadResponse> CreateAssetForUploadAsync(
        CreateAssetForUploadRequest request,
        CancellationToken cancellationToken)
    {
        // An already cancelled token fails here before any request is built or sent.
        cancellationToken.ThrowIfCancellationRequested();

        // Creates a new asset and starts its multipart upload, with the request serialized as the
        // JSON body.
        var response =
            await PostAsJsonAsync("upload/multipart", request, cancellationToken);
        
        response.EnsureSuccessStatusCode();
        
        // A body of JSON null yields null here.
        var assetUploadResponse =
            await response.Content.ReadFromJsonAsync<AssetUploadResponse>(cancellationToken);
        return assetUploadResponse;
    }

    public async Task<AssetUploadResponse> UploadToExistingAssetAsync(
        string assetId,
        CreateAssetForUploadRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Starts a new multipart upload on an asset that already exists; assetId goes into the
        // path as given, without escaping.
        var response =
            await PostAsJsonAsync($"assets/{assetId}/upload/multipart", request, cancellationToken);
        
        response.EnsureSuccessStatusCode();
        
        var assetUploadResponse =
            await response.Content.ReadFromJsonAsync<AssetUploadResponse>(cancellationToken);
        return assetUploadResponse;
    }

    public async Task<GetBatchUploadUrlsResponse> GetBatchUploadUrlsAsync(
        string assetId,
        GetBatchUploadUrlsRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Asks for upload URLs for one batch of parts of the multipart upload identified by
        // assetId.
        var response =
            await PostAsJsonAsync($"upload/multipart/{assetId}/batch", request, cancellationToken);
        
        response.EnsureSuccessStatusCode();
        
        return await response.Content.ReadFromJsonAsync<GetBatchUploadUrlsResponse>(cancellationToken);
    }

    public async Task<CompleteBatchUploadResponse> CompleteBatchUploadAsync(
        string assetId,
        CompleteBatchUploadRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Reports one finished batch to the same multipart upload, with the batch details in the
        // request body.
        var response =
            await PostAsJsonAsync($"upload/multipart/{assetId}/batch/complete", request, cancellationToken);
        
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CompleteBatchUploadResponse>(cancellationToken);
    }

    public async Task<CompleteUploadResponse> CompleteUploadAsync(
        string assetId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Null content sends the POST with no body, so only the asset ID in the path identifies
        // what to finish.
        var response =
            await PostAsync($"upload/multipart/{assetId}/complete", null, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CompleteUploadResponse>(cancellationToken);
    }

    /// <summary>
    /// Uses CancellationToken.None throughout, so a caller's cancellation cannot stop an asset
    /// delete, and failures surface as CiApiException.
    /// </summary>
    public async Task DeleteAssetAsync(string assetId)
    {
        var response = await DeleteAsync($"assets/{assetId}", CancellationToken.None);

        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var apiException = await ParseCiApiErrorAsync(response, CancellationToken.None);
        throw apiException;
    }

    /// <summary>
    /// A caller never gets a non-success response from here; it gets the parsed CiApiException
    /// instead.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsJsonAsync(
        string requestUri, object? content, CancellationToken cancellationToken)
    {
        var fullUri = $"{ioApiBaseUrl}/{requestUri}";
        var request = new HttpRequestMessage(HttpMethod.Post, fullUri);

        AddAccessToken(request);
        
        if (content is not null)
        {
            request.Content = JsonContent.Create(content);
        }
        
        var response = await httpClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        
        var apiException = await ParseCiApiErrorAsync(response, cancellationToken);
        throw apiException;
        
    }

    private async Task<HttpResponseMessage> PostAsync(
        string requestUri, object? content, CancellationToken cancellationToken)
    {
        var fullUri = $"{ioApiBaseUrl}/{requestUri}";   
        var request = new HttpRequestMessage(HttpMethod.Post, fullUri);
        
        AddAccessToken(request);
        
        if (content is not null)
        {
            request.Content = JsonContent.Create(content);
        }
        
        var response = await httpClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        
        var apiException = await ParseCiApiErrorAsync(response, cancellationToken);
        throw apiException;
    }
    
    private async Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken)
    {
        var fullUri = $"{ciApiBaseUrl}/{requestUri}";
        var request = new HttpRequestMessage(HttpMethod.Get, fullUri);
        
        AddAccessToken(request);
        
        var response = await httpClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        
        var apiException = await ParseCiApiErrorAsync(response, cancellationToken);
        throw apiException;
    }

    private async Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken)
    {
        // DELETE is sent to the CI base URL, not the IO base used by the POST calls.
        var fullUri = $"{ciApiBaseUrl}/{requestUri}";
        var request = new HttpRequestMessage(HttpMethod.Delete, fullUri);
        
        AddAccessToken(request);
        
        var response = await httpClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        
        var apiException = await ParseCiApiErrorAsync(response, cancellationToken);
        throw apiException;
    }
    
    /// <summary>
    /// Builds the exception for a failed response rather than throwing it, so each caller throws it
    /// itself.
    /// </summary>
    private async Task<CiApiException> ParseCiApiErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A body that does not deserialize as CiApiErrorBody throws here and lands in the
            // catch below.
            var errorBody = await response.Content.ReadFromJsonAsync<CiApiErrorBody>(cancellationToken);

            // The error code picks the typed exception that the callers catch.
            CiApiException apiException = errorBody?.Code switch
            {
                "DataTransferLimitExceeded" => new DataTransferLimitExceededException(),
                "InsufficientSpaceAvailable" => new InsufficientSpaceAvailableException(),
                "InvalidFileType" => new InvalidFileTypeException(),
                _ => new CiApiException()
            };
            // Example: a 400 response whose code is InvalidFileType yields an
            // InvalidFileTypeException carrying 400 and the parsed body, while an unknown or
            // missing code yields a plain CiApiException.
            apiException.HttpStatusCode = response.StatusCode;
            apiException.ErrorBody = errorBody;
            return apiException;
        }
        catch (Exception exception)
        {
            // The raw text is read so the unparsed body can still be logged; the returned
            // exception keeps the status but has no ErrorBody.
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
            logger.LogWarning($"Failed to parse error response body. {responseText}",
                new { response.StatusCode, exception.Message, responseText });

            return new CiApiException()
            {
                HttpStatusCode = response.StatusCode,
                ErrorBody = null
            };
        }
    }
    
    
    /// <summary>
    /// Reads tokenAccessor.Current on every request, so a token replaced between calls is picked up
    /// without rebuilding the client.
    /// </summary>
    private void AddAccessToken(HttpRequestMessage request)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            tokenAccessor.Current);
    }
}
