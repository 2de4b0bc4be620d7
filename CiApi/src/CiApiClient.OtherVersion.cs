using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CiApi.Http;
using Common.Http;
using CiApi.Models;
using CiApi.Models.UploadSessions;
using Common.RateLimiting;

namespace CiApi;

/// <summary>
/// HTTP client service for CI API operations.
/// </summary>
public class CiApiClient(HttpClient httpClient) : ICiApiClient
{
    /// <summary>
    /// Accesses the underlying HTTP client.
    /// </summary>
    public HttpClient HttpClient { get; } = httpClient;

    /// <summary>
    /// Gets a value indicating whether the last request was rate limited.
    /// </summary>
    public bool LastRequestWasRateLimited { get; private set; }

    /// <summary>
    /// Shared static options instance; mutating it here would change serialization for every client
    /// and every caller of ApiCommons.
    /// </summary>
    private readonly JsonSerializerOptions jsonSerializerOptions = ApiCommons.ApiClientJsonSerializerOptions;

    /// <summary>
    /// Gets rate limit information for a specific rule and resource from the last response.
    /// </summary>
    /// <param name="rule">The rate limit rule name (e.g. "global", "asset-delete").</param>
    /// <param name="resource">The resource scope (e.g. "tenant", "user").</param>
    public Rate? GetRateLimit(string rule, string resource)
    {
        // Reads whatever the rate-limit tracking left on this HttpClient, so the value reflects
        // the most recent response on that client, not necessarily this instance's last call.
        return this.HttpClient.GetRateLimit(rule, resource);
    }

    /// <summary>
    /// Searches for events.
    /// </summary>
    /// <param name="request">The search parameters.</param>
    public async Task<SearchEventsResponse> SearchEventsAsync(SearchEventsRequest request)
    {
        // Null or any value other than asc/desc (case-insensitive) throws before any request is
        // sent; the value sent is always lower-case.
        var orderDirection = request.OrderDirection?.ToLowerInvariant() switch
        {
            "asc" => "asc",
            "desc" => "desc",
            _ => throw new ArgumentException("Order direction must be 'asc' or 'desc'.", nameof(request))
        };

        // WorkspaceId is inserted unescaped, so it must already be URL-safe; Offset and Limit go
        // out as given with no range check.
        var url = $"/api/events?workspaceId={request.WorkspaceId}&orderDirection={orderDirection}&offset={request.Offset}&limit={request.Limit}";

        if (!string.IsNullOrWhiteSpace(request.AssetId))
        {
            url += $"&assetId={request.AssetId}";
        }

        if (!string.IsNullOrWhiteSpace(request.CatalogId))
        {
            url += $"&catalogId={request.CatalogId}";
        }

        if (request.Since.HasValue)
        {
            var since = request.Since.Value.ToUniversalTime();
            // Converted to UTC first so the round-trip "O" format ends in Z; escaping is needed
            // because that format contains colons and may contain a plus sign.
            url += $"&since={Uri.EscapeDataString(since.ToString("O"))}";
        }

        // Each type becomes a repeated type= parameter; an empty list adds none. A null list
        // throws here.
        foreach (var type in request.Type)
        {
            url += $"&type={Uri.EscapeDataString(type)}";
        }

        var response = await this.HttpClient.GetAsync(url).ConfigureAwait(false);

        // Recorded before the status check so it is set even when the call throws.
        this.LastRequestWasRateLimited = response.IsRateLimited();
        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var searchEventsResponse = await response.Content.ReadFromJsonAsync<SearchEventsResponse>(this.jsonSerializerOptions).ConfigureAwait(false);
        return searchEventsResponse ?? throw new InvalidOperationException("Failed to deserialize search events response");
    }

    /// <summary>
    /// Creates folders in bulk. TLDR: https://api.frame.io/v4/docs/assets-folders-files/create-folder
    /// </summary>
    /// <param name="request">The bulk create folders request.</param>
    public async Task<CiBulkResponse<CreateFolderResponse>> CreateFolderAsync(CreateFolderRequest request)
    {
        // Maps the public request onto the wire shape, choosing workspaceId or catalogId and an
        // ACL from IsCatalog.
        var apiRequest = new CreateFolderApiRequest(request);
        // Serialized by hand instead of with PostAsJsonAsync; Encoding.Default is UTF-8 on .NET
        // Core and later.
        var content = new StringContent(
            JsonSerializer.Serialize(apiRequest, this.jsonSerializerOptions),
            Encoding.Default,
            "application/json");

        var responseMessage = await this.HttpClient.PostAsync("/api/folders", content).ConfigureAwait(false);
        this.LastRequestWasRateLimited = responseMessage.IsRateLimited();

        if (!responseMessage.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(responseMessage).ConfigureAwait(false);
        }

        var createFolderResponse = await responseMessage.Content
                                                        .ReadFromJsonAsync<CiBulkResponse<CreateFolderResponse>>(this.jsonSerializerOptions)
                                                        .ConfigureAwait(false);
        return createFolderResponse ?? throw new InvalidOperationException("Failed to deserialize create folder response");
    }

    /// <summary>
    /// Deletes assets in bulk. TLDR: https://developer.frame.io/docs/api-reference-v4/assets-folders-files/delete-assets-bulk
    /// </summary>
    /// <param name="request">The bulk delete assets request.</param>
    public async Task DeleteAssetsAsync(DeleteAssetsRequest request)
    {
        var response = await this.HttpClient.PostAsJsonAsync("/api/assets/delete", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves a folder into the trash.
    /// https://developer.frame.io/docs/api-reference/assets/folders/trash-folders-bulk
    /// </summary>
    /// <param name="request">The trash folders request.</param>
    public async Task TrashFoldersAsync(TrashFoldersRequest request)
    {
        var response = await this.HttpClient.PostAsJsonAsync("/api/folders/trash", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves assets into the trash.
    /// https://developer.frame.io/docs/api-reference/assets/assets/trash-assets-bulk
    /// </summary>
    /// <param name="request">The trash assets request.</param>
    public async Task TrashAssetsAsync(TrashAssetsRequest request)
    {
        var response = await this.HttpClient.PostAsJsonAsync("/api/assets/trash", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves assets to a target folder.
    /// https://developer.frame.io/docs/api-reference/assets/assets/move-assets-bulk
    /// </summary>
    /// <param name="request">The move assets request.</param>
    public async Task MoveAssetsAsync(MoveAssetsRequest request)
    {
        var response = await this.HttpClient.PostAsJsonAsync("/api/assets/move", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Creates a new asset. TLDR: https://api.frame.io/v4/docs/assets-folders-files/create
    /// </summary>
    /// <param name="request">The asset creation request.</param>
    public async Task<CreateAssetResponse> CreateAssetsAsync(List<CreateAssetItem> request)
    {
        var response = await this.HttpClient.PostAsJsonAsync("/api/assets", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var createAssetResponse = await response.Content
                                                .ReadFromJsonAsync<CreateAssetResponse>(this.jsonSerializerOptions)
                                                .ConfigureAwait(false);
        return createAssetResponse ?? throw new InvalidOperationException("Failed to deserialize create asset response");
    }

    /// <summary>
    /// Gets details of multiple assets in bulk. TLDR: https://api.frame.io/v4/docs/assets-folders-files/bulk-get-asset-details
    /// </summary>
    /// <param name="request">The bulk get details request.</param>
    public async Task<CiBulkResponse<BulkItemInfo>> BulkGetAssetDetailsAsync(BulkAssetDetailsRequest request)
    {
        var response = await this.HttpClient.PostAsJsonAsync("/api/assets/details", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var bulkResponse = await response
                                 .Content.ReadFromJsonAsync<CiBulkResponse<BulkItemInfo>>(this.jsonSerializerOptions)
                                 .ConfigureAwait(false);
        // ThrowInvalidSerialization never returns; it only exists to put the status code in the
        // message when the body deserializes to null.
        return bulkResponse ?? ThrowInvalidSerialization<CiBulkResponse<BulkItemInfo>>(response);
    }

    /// <summary>
    /// Gets details of multiple folders in bulk. TLDR: https://api.frame.io/v4/docs/assets-folders-files/bulk-get-folder-details
    /// </summary>
    /// <param name="request">The bulk get folder details request.</param>
    public async Task<CiBulkResponse<BulkItemInfo>> BulkGetFolderDetailsAsync(BulkGetFolderDetailsRequest request)
    {
        var response = await this.HttpClient.PostAsJsonAsync("/api/folders/details", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var bulkResponse = await response
                                 .Content.ReadFromJsonAsync<CiBulkResponse<BulkItemInfo>>(this.jsonSerializerOptions)
                                 .ConfigureAwait(false);
        return bulkResponse ?? ThrowInvalidSerialization<CiBulkResponse<BulkItemInfo>>(response);
    }

    /// <summary>
    /// Gets the parent folders of a specific folder. TLDR: https://api.frame.io/v4/docs/folder/get-folder-parents
    /// </summary>
    /// <param name="request">The request containing the folder ID.</param>
    public async Task<CiBulkResponse<BulkItemInfo>> GetFolderParentsAsync(GetFolderParentsRequest request)
    {
        // FolderId is interpolated into the path unescaped, so it must not contain slashes or
        // reserved characters.
        var response = await this.HttpClient.GetAsync($"/api/folders/{request.FolderId}/parents").ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var bulkResponse = await response
                                 .Content.ReadFromJsonAsync<CiBulkResponse<BulkItemInfo>>(this.jsonSerializerOptions)
                                 .ConfigureAwait(false);
        return bulkResponse ?? ThrowInvalidSerialization<CiBulkResponse<BulkItemInfo>>(response);
    }

    /// <summary>
    /// Gets the space details. https://developer.frame.io/docs/api-reference/workspaces/workspaces/get-space
    /// </summary>
    /// <param name="spaceId">The unique workspace ID.</param>
    public async Task<Space> GetSpaceAsync(string spaceId)
    {
        var res = await this.HttpClient.GetAsync($"/api/spaces/{spaceId}").ConfigureAwait(false);

        this.LastRequestWasRateLimited = res.IsRateLimited();

        if (!res.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(res).ConfigureAwait(false);
        }

        var space = await res
                          .Content.ReadFromJsonAsync<Space>(this.jsonSerializerOptions)
                          .ConfigureAwait(false);
        return space ?? ThrowInvalidSerialization<Space>(res);
    }

    /// <summary>
    /// Updates an asset's name. https://developer.frame.io/docs/api-reference/assets/assets/update-asset
    /// </summary>
    /// <param name="assetId">The ID of the asset to update.</param>
    /// <param name="request">The update request containing the new name.</param>
    public async Task UpdateAssetAsync(string assetId, UpdateAssetRequest request)
    {
        var response = await this.HttpClient.PatchAsJsonAsync($"/api/assets/{assetId}", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Updates a folder's name. https://developer.frame.io/docs/api-reference/assets/folders/update-folder
    /// </summary>
    /// <param name="folderId">The ID of the folder to update.</param>
    /// <param name="request">The update request containing the new name.</param>
    public async Task UpdateFolderAsync(string folderId, UpdateFolderRequest request)
    {
        var response = await this.HttpClient.PatchAsJsonAsync($"/api/folders/{folderId}", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gets bulk asset download details. TLDR: https://api.frame.io/v4/docs/assets-folders-files/bulk-get-asset-details-for-download
    /// </summary>
    /// <param name="request">The bulk asset download details request.</param>
    public async Task<BulkAssetDownloadResponse> GetBulkAssetDownloadDetailsAsync(BulkAssetDownloadRequest request)
    {
        var content = new StringContent(
            JsonSerializer.Serialize(request, this.jsonSerializerOptions),
            Encoding.Default,
            "application/json");

        var responseMessage = await this.HttpClient.PostAsync("/api/assets/download", content).ConfigureAwait(false);
        this.LastRequestWasRateLimited = responseMessage.IsRateLimited();

        if (!responseMessage.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(responseMessage).ConfigureAwait(false);
        }

        var bulkResponse = await responseMessage.Content
                                                .ReadFromJsonAsync<BulkAssetDownloadResponse>(this.jsonSerializerOptions)
                                                .ConfigureAwait(false);
        return bulkResponse ?? ThrowInvalidSerialization<BulkAssetDownloadResponse>(responseMessage);
    }

    /// <summary>
    /// Gets the contents of a folder. https://developer.frame.io/docs/api-reference/assets/folders/get-folder-contents
    /// </summary>
    /// <param name="folderId">The ID of the folder.</param>
    /// <param name="options">The folder contents request options.</param>
    public async Task<GetFolderContentsResponse> GetFolderContentsAsync(string folderId, GetFolderContentsRequestOptions options)
    {
        // The query string comes entirely from the options object; see ToQueryString for which
        // values are escaped.
        var url = $"/api/folders/{folderId}/contents?{options.ToQueryString()}";
        var response = await this.HttpClient.GetAsync(url).ConfigureAwait(false);

        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var content = await response
                            .Content.ReadFromJsonAsync<GetFolderContentsResponse>(this.jsonSerializerOptions)
                            .ConfigureAwait(false);
        return content ?? ThrowInvalidSerialization<GetFolderContentsResponse>(response);
    }

    /// <summary>
    /// Gets the downloadable assets of a folder. https://developer.frame.io/docs/api-reference/assets/folders/get-folder-downloadable-assets
    /// </summary>
    /// <param name="folderId">The ID of the folder.</param>
    /// <param name="options">The folder contents request options.</param>
    public async Task<GetDownloadableAssetsByFolderIdResponse> GetDownloadableAssetsByFolderIdAsync(string folderId, GetDownloadableAssetsByFolderIdRequestOptions options)
    {
        var url = $"/api/folders/{folderId}/downloadable_assets?{options.ToQueryString()}";
        var response = await this.HttpClient.GetAsync(url).ConfigureAwait(false);

        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var downloadableAssetsByFolderIdResponse = await response.Content
                                                           .ReadFromJsonAsync<GetDownloadableAssetsByFolderIdResponse>(
                                                               this.jsonSerializerOptions
                                                           )
                                                           .ConfigureAwait(false);
        return downloadableAssetsByFolderIdResponse ?? ThrowInvalidSerialization<GetDownloadableAssetsByFolderIdResponse>(response);
    }

    /// <summary>
    /// Gets the root folder of a workspace. https://api.frame.io/v4/docs/folder/get-root-folders-bulk
    /// </summary>
    /// <param name="workspaceId">The ID of the workspace.</param>
    public async Task<FolderContentItem?> GetWorkspaceRootFolderAsync(string workspaceId)
    {
        // The endpoint takes a list of source IDs; only one is sent, so at most one root folder is
        // expected.
        var request = new
        {
            sourceIds = new[] { workspaceId }
        };

        var response = await this.HttpClient.PostAsJsonAsync("/api/folders/root", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var bulkResponse = await response.Content
                                         .ReadFromJsonAsync<CiBulkResponse<FolderContentItem>>(this.jsonSerializerOptions)
                                         .ConfigureAwait(false);

        // Returns null both for an empty Items list and for a null body, unlike the other methods,
        // which throw on a null body.
        return bulkResponse?.Items.FirstOrDefault();
    }

    /// <summary>
    /// Gets folder details. https://api.frame.io/v4/docs/folder/get-folder-bulk
    /// </summary>
    /// <param name="request">The bulk get folder details request.</param>
    /// <returns>Bulk response containing folder details and any errors.</returns>
    public async Task<BulkFolderDetailsResponse?> GetFoldersAsync(BulkFolderDetailsRequest request)
    {
        var response = await this.HttpClient.PostAsJsonAsync("/api/folders", request, this.jsonSerializerOptions).ConfigureAwait(false);
        this.LastRequestWasRateLimited = response.IsRateLimited();

        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var httpResult = await response.Content
                                       .ReadFromJsonAsync<BulkFolderDetailsResponse>(this.jsonSerializerOptions)
                                       .ConfigureAwait(false);

        // An empty result is reported as null so callers handle "not found" and "nothing returned"
        // the same way.
        if (httpResult?.Items is { Count: not 0 } items)
        {
            return httpResult;
        }

        return null;
    }

    /// <summary>
    /// Creates an upload session and returns presigned Upload URLs for provided files. https://api.frame.io/v4/docs/upload/create-upload-session
    /// </summary>
    /// <param name="accountId">The ID of the account that will own the uploaded a file.</param>
    /// <param name="request">The create upload session request payload.</param>
    public async Task<CreateUploadSessionResponse> CreateUploadSessionAsync(string accountId, CreateUploadSessionRequest request)
    {
        // Built as a raw request message, so the shared options are not used for the body and
        // LastRequestWasRateLimited is never updated by this call.
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"/api/accounts/{accountId}/upload-sessions");

        // Serialized with default options: property names keep their C# casing and nulls such as
        // RootFolderId are written, unless attributes say otherwise.
        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.Default, "application/json");
        requestMessage.Content = content;

        var response = await this.HttpClient.SendAsync(requestMessage).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(response).ConfigureAwait(false);
        }

        var result = await response.Content
                                   .ReadFromJsonAsync<CreateUploadSessionResponse>(this.jsonSerializerOptions)
                                   .ConfigureAwait(false);

        return result ?? ThrowInvalidSerialization<CreateUploadSessionResponse>(response);
    }

    /// <summary>
    /// This endpoint gets the current user https://api.frame.io/v4/docs/users/get-user.
    /// </summary>
    public async Task<CiApiUser?> GetCurrentUserAsync()
    {
        var httpRequest = new HttpRequestMessage(HttpMethod.Get, "/api/users/me");
        var httpResponse = await this.HttpClient.SendAsync(httpRequest).ConfigureAwait(false);

        // A 404 means no current user and returns null instead of throwing; this is checked before
        // the general failure path.
        if (httpResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!httpResponse.IsSuccessStatusCode)
        {
            await HttpErrorHandler.ThrowCiApiExceptionAsync(httpResponse).ConfigureAwait(false);
        }

        var jsonString = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Also bypasses LastRequestWasRateLimited; a body of JSON null also returns null.
        return JsonSerializer.Deserialize<CiApiUser>(
            jsonString,
            ApiCommons.ApiClientJsonSerializerOptions);
    }

    /// <summary>
    /// Lets the compiler treat "x ?? ThrowInvalidSerialization&lt;T&gt;(...)" as non-null.
    /// </summary>
    [DoesNotReturn]
    private static T ThrowInvalidSerialization<T>(HttpResponseMessage response)
    {
        throw new InvalidOperationException(
            $"Failed to deserialize {typeof(T).Name} response. HTTP Status Code: {response.StatusCode}");
    }
}
