/*
 * Wraps a remote REST API for folders, assets, spaces, events, upload sessions and OAuth token
 * refresh as typed async calls over one named HttpClient. Each method builds a relative URI, sends
 * JSON (or form data for the token call) and reads the reply as JSON into a model type. Error
 * handling differs by method: some throw on a non-success status through EnsureSuccessStatusCode,
 * TrashAssetsAsync throws CiApiException, CreateAssetsAsync turns failures into per-item errors,
 * and the rest parse the body whatever the status. SetAccessToken is the only method that changes
 * state, writing the token into the configuration and the token accessor.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CiApi.Models;
using CiApi.Models.Common;
using CiApi.Models.Entities;
using CiApi.Models.UploadSessions;

namespace CiApi;

/// <summary>
/// The HttpClient is created once per instance from the factory under the name "CiApiClient", so
/// its base address and handlers come from whatever that named registration sets up.
/// </summary>
public class CiApiClient(
    IHttpClientFactory clientFactory,
    CiApiClientConfiguration config,
    IAccessTokenAccessor accessTokenAccessor) : ICiApiClient
{
    /// <summary>
    /// SetAccessToken writes a new token here as well as through the accessor.
    /// </summary>
    private CiApiClientConfiguration _config = config;
    private IAccessTokenAccessor _accessTokenAccessor = accessTokenAccessor;
    /// <summary>
    /// Reused by every call; all request URIs below are relative, so they resolve against this
    /// client's BaseAddress.
    /// </summary>
    private readonly HttpClient _httpClient = clientFactory.CreateClient("CiApiClient");

    /// <summary>
    /// Used only by TryDeserialize; Web defaults match camelCase names case-insensitively, which is
    /// also how ReadFromJsonAsync parses when given no options, so both paths read the same JSON
    /// the same way.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public async Task<CiApiUser> GetCurrentUserAsync(CancellationToken cancellationToken)
    {
        var response = await _httpClient.GetAsync(
            requestUri: "user",
            cancellationToken: cancellationToken);
        // A non-success status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<CiApiUser>(cancellationToken: cancellationToken);
    }

    public async Task<FolderContentItem> GetFolderAsync(
        string folderId,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.GetAsync(
            requestUri: $"folders/{folderId}",
            cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<FolderContentItem>(cancellationToken: cancellationToken);
    }

    public async Task<GetFolderContentsResponse> GetFolderContentsAsync(
        string folderId,
        GetFolderContentsRequestOptions options,
        CancellationToken cancellationToken)
    {
        // The status code is not checked, so an error body is parsed as GetFolderContentsResponse;
        // a body that cannot be parsed makes ReadFromJsonAsync throw.
        var response = await _httpClient.GetAsync(
            requestUri: $"folders/{folderId}/contents?{options.ToQueryString()}",
            cancellationToken: cancellationToken);

        return await response.Content.ReadFromJsonAsync<GetFolderContentsResponse>(cancellationToken: cancellationToken);
    }

    public async Task<BulkAssetDownloadResponse> BulkDownloadAssetsAsync(
        BulkAssetDownloadRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "assets/download/bulk",
            value: request,
            cancellationToken: cancellationToken);

        return await response.Content.ReadFromJsonAsync<BulkAssetDownloadResponse>(cancellationToken: cancellationToken);
    }

    public async Task<GetDownloadableAssetsByFolderIdResponse> GetDownloadableAssetsByFolderIdAsync(
        string folderId,
        GetDownloadableAssetsByFolderIdRequestOptions options,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.GetAsync(
            requestUri: $"folders/{folderId}/assets/download?{options.ToQueryString()}",
            cancellationToken: cancellationToken);

        return await response.Content.ReadFromJsonAsync<GetDownloadableAssetsByFolderIdResponse>(cancellationToken: cancellationToken);
    }

    public async Task<CreateFolderResponse> CreateFolderAsync(
        CreateFolderRequest request,
        CancellationToken cancellationToken)
    {
        // The caller's request is wrapped in CreateFolderApiRequest, and that wrapper, not the
        // request itself, is what gets serialized.
        var createFolderApiRequest = new CreateFolderApiRequest(request);

        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "folders",
            value: createFolderApiRequest,
            cancellationToken: cancellationToken);

        return await response.Content
            .ReadFromJsonAsync<CreateFolderResponse>(cancellationToken: cancellationToken);
    }

    public async Task MoveFoldersAsync(
        MoveFoldersRequest request,
        CancellationToken cancellationToken)
    {
        // A failed move, update, trash or delete here throws.
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "folders/move",
            value: request,
            cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task MoveAssetsAsync(
        MoveAssetsRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "assets/move",
            value: request,
            cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task UpdateFolderAsync(
        string folderId,
        UpdateFolderRequest request,
        CancellationToken cancellationToken)
    {
        // Updates use PUT on the item's own URI, while moves, trashes and deletes POST a batch
        // request to a path named after the action.
        var response = await _httpClient.PutAsJsonAsync(
            requestUri: $"folders/{folderId}",
            value: request,
            cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task UpdateAssetAsync(
        string assetId,
        UpdateAssetRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PutAsJsonAsync(
            requestUri: $"assets/{assetId}",
            value: request,
            cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task TrashFoldersAsync(
        TrashFoldersRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "folders/trash",
            value: request,
            cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task TrashAssetsAsync(
        TrashAssetsRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "assets/trash",
            value: request,
            cancellationToken: cancellationToken);

        // Unlike the other mutating calls, a failed trash is surfaced as a CiApiException. The body is
        // read as text first so that a non-JSON error page still yields a CiApiException, with a
        // null DTO.
        if (!response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            var errorDto = TryDeserialize<CiApiErrorDto>(responseBody);
            // FromErrorResponse always receives the status code, even when errorDto is null; a 502
            // with an HTML body gives a null DTO and BadGateway.
            throw CiApiException.FromErrorResponse(errorDto, response.StatusCode);
        }
    }

    public async Task DeleteAssetsAsync(
        DeleteAssetsRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "assets/delete",
            value: request,
            cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<CiApiListResponse<CiApiEvent>?> SearchEventsAsync(
        SearchEventsRequest request,
        CancellationToken cancellationToken)
    {
        // Event search is a POST with the filter in the JSON body; the result is nullable because
        // a literal JSON null body deserializes to null.
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "events",
            value: request,
            cancellationToken: cancellationToken);

        return await response.Content
            .ReadFromJsonAsync<CiApiListResponse<CiApiEvent>>(cancellationToken: cancellationToken);
    }

    public async Task<CiApiListResponse<CiAssetDto>?> GetBulkAssetDetails(
        BulkAssetDetailsRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "assets/details/bulk",
            value: request,
            cancellationToken: cancellationToken);

        return await response.Content
            .ReadFromJsonAsync<CiApiListResponse<CiAssetDto>>(cancellationToken: cancellationToken);
    }

    public async Task<BulkFolderDetailsResponse?> GetBulkFolderDetails(
        BulkFolderDetailsRequest request,
        CancellationToken cancellationToken)
    {
        // Posts to the same folders/details/bulk endpoint as BulkGetFolderDetailsAsync; the two
        // differ only in request and response types.
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "folders/details/bulk",
            value: request,
            cancellationToken: cancellationToken);

        return await response.Content
            .ReadFromJsonAsync<BulkFolderDetailsResponse>(cancellationToken: cancellationToken);
    }

    public async Task<FolderTreeInfo?> GetFolderTreeAsync(
        string folderId,
        long limit = 10000,
        long offset = 0,
        CancellationToken cancellationToken = default)
    {
        // Paging values go straight into the query string; with the defaults, folder "f1" is
        // fetched as folders/f1/tree?limit=10000&offset=0.
        var response = await _httpClient.GetAsync(
            requestUri: $"folders/{folderId}/tree?limit={limit}&offset={offset}",
            cancellationToken: cancellationToken);

        return await response.Content.ReadFromJsonAsync<FolderTreeInfo>(cancellationToken: cancellationToken);
    }

    public async Task<CreateAssetResponseItem> CreateAssetAsync(
        CreateAssetItem item,
        CancellationToken cancellationToken)
    {
        // Posts a single item to assets, whereas CreateAssetsAsync posts a list to assets/create
        // and handles failures itself.
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "assets",
            value: item,
            cancellationToken: cancellationToken);

        return await response.Content
            .ReadFromJsonAsync<CreateAssetResponseItem>(cancellationToken: cancellationToken);
    }

    public async Task<CreateAssetResponse> CreateAssetsAsync(
        List<CreateAssetItem> items,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "assets/create",
            value: items,
            cancellationToken: cancellationToken);

        // Failures are folded into the returned CreateAssetResponse rather than thrown, so callers
        // must inspect Errors as well as Items.
        if (!response.IsSuccessStatusCode)
        {
            // The body is read once as text so it can be tried against two shapes without reading
            // the stream again.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            var result = TryDeserialize<CreateAssetResponse>(responseBody);
            // If the error body is itself a CreateAssetResponse carrying any items or errors, it
            // is returned as is, keeping the server's per-item outcome.
            if (result is not null && (result.Items?.Count > 0 || result.Errors?.Count > 0))
            {
                return result;
            }

            // Otherwise each input item gets one error with the shared code and message; three
            // items and an unparseable 500 body give three errors named after the items, with null
            // Code and Message.
            var errorDto = TryDeserialize<CiApiErrorDto>(responseBody);
            return new CreateAssetResponse
            {
                Errors = items.Select(item => new CiErrorItem
                {
                    Name = item.Name,
                    Code = errorDto?.Code,
                    Message = errorDto?.Message
                }).ToList()
            };
        }

        // Reached only on success, where the body is parsed directly from the stream.
        return await response.Content.ReadFromJsonAsync<CreateAssetResponse>(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns null instead of throwing when the text is not valid JSON for T, so error paths can
    /// try several shapes on one body string.
    /// </summary>
    private static T? TryDeserialize<T>(string json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<Space> GetSpaceAsync(
        string spaceId,
        bool isCatalog,
        CancellationToken cancellationToken,
        string? extraFields = null)
    {
        // extraFields is appended unescaped as the only query parameter; "a,b" gives
        // "?extraFields=a,b", and null gives no query string.
        var relativeUrl = extraFields is not null ? $"?{nameof(extraFields)}={extraFields}" : string.Empty;

        HttpResponseMessage response;

        // isCatalog picks the catalogs or workspaces collection; both are read as the same Space
        // type, e.g. catalogs/s1?extraFields=a,b.
        if (isCatalog)
        {
            response = await _httpClient.GetAsync(
               requestUri: $"catalogs/{spaceId}{relativeUrl}",
               cancellationToken: cancellationToken);
        }
        else
        {
            response = await _httpClient.GetAsync(
                requestUri: $"workspaces/{spaceId}{relativeUrl}",
                cancellationToken: cancellationToken);
        }

        return await response.Content.ReadFromJsonAsync<Space>(cancellationToken: cancellationToken);
    }

    public async Task<CreateUploadSessionResponse> CreateUploadSessionAsync(
        CreateUploadSessionRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "upload-sessions",
            value: request,
            cancellationToken: cancellationToken);

        return await response.Content
            .ReadFromJsonAsync<CreateUploadSessionResponse>(cancellationToken: cancellationToken);
    }

    public async Task<UploadSessionCredentials> RefreshUploadSessionCredentialsAsync(
        string uploadPackageId,
        CancellationToken cancellationToken)
    {
        // The refresh is a POST with no body; the upload package id in the path is its only input.
        var response = await _httpClient.PostAsync(
            requestUri: $"upload-sessions/{uploadPackageId}/credentials/refresh",
            content: null,
            cancellationToken: cancellationToken);

        var refreshResponse = await response.Content
            .ReadFromJsonAsync<RefreshUploadSessionCredentialsResponse>(cancellationToken: cancellationToken);

        // The null-forgiving operator assumes a body is present; a JSON null body makes this line
        // throw NullReferenceException, and the status code is not checked first.
        return refreshResponse!.Credentials;
    }

    public async Task<CiBulkResponse<FolderContentItem>> BulkGetFolderDetailsAsync(
        BulkGetFolderDetailsRequest request,
        CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(
            requestUri: "folders/details/bulk",
            value: request,
            cancellationToken: cancellationToken);

        return await response.Content
            .ReadFromJsonAsync<CiBulkResponse<FolderContentItem>>(cancellationToken: cancellationToken);
    }

    public async Task<CiBulkResponse<FolderContentItem>> GetFolderParentsAsync(
        GetFolderParentsRequest request,
        CancellationToken cancellationToken)
    {
        // Only FolderId is read from the request object; it becomes a path segment of a GET.
        var response = await _httpClient.GetAsync(
            requestUri: $"folders/{request.FolderId}/parents",
            cancellationToken: cancellationToken);

        return await response.Content
            .ReadFromJsonAsync<CiBulkResponse<FolderContentItem>>(cancellationToken: cancellationToken);
    }

    public async Task<TokenResponse> RefreshTokenAsync(
        string refreshToken,
        string clientId,
        CancellationToken cancellationToken)
    {
        // Builds a form-encoded refresh-token grant; FormUrlEncodedContent escapes each value, so
        // tokens with reserved characters are sent intact.
        var tokenRequestContent = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = clientId,
        });

        var response = await _httpClient.PostAsync(
            requestUri: "oauth2/token",
            content: tokenRequestContent,
            cancellationToken: cancellationToken);

        // A failed refresh throws before any body is read, so callers never get a TokenResponse
        // built from an error reply.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TokenResponse>(
            cancellationToken: cancellationToken);
    }

    public void SetAccessToken(string accessToken)
    {
        // The token is stored in the configuration first and the accessor second; if Set throws,
        // the configuration already holds the new token.
        _config.CiAccessToken = accessToken;
        _accessTokenAccessor.Set(accessToken);
    }
}
