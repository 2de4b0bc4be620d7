using CiApi.Models;
using CiApi.Models.Common;
using CiApi.Models.Entities;
using CiApi.Models.UploadSessions;

namespace CiApi;

/// <summary>
/// Client for interacting with external services and APIs.
/// </summary>
public interface ICiApiClient
{
    /// <summary>
    /// Sets the access token to use for API requests.
    /// </summary>
    /// <param name="accessToken">The access token</param>
    void SetAccessToken(string accessToken);

    /// <summary>
    /// Gets information about the currently authenticated user.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Current user information</returns>
    Task<CiApiUser?> GetCurrentUserAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets details about a folder by its unique identifier.
    /// </summary>
    /// <param name="folderId">Identifier of the folder</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Folder details or null if not found</returns>
    Task<FolderContentItem?> GetFolderAsync(string folderId, CancellationToken cancellationToken);

    /// <summary>
    /// Gets a list of folders and assets contained within a specific folder.
    /// </summary>
    /// <param name="folderId">Identifier of the folder</param>
    /// <param name="options">Filtering and pagination options</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Folder contents including assets and subfolders</returns>
    Task<GetFolderContentsResponse?> GetFolderContentsAsync(string folderId, GetFolderContentsRequestOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Bulk downloads files and folders by creating a ZIP file and returns a pre-signed URL for download.
    /// </summary>
    /// <param name="request">The download request containing asset and folder IDs</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response containing the download URL</returns>
    Task<BulkAssetDownloadResponse?> BulkDownloadAssetsAsync(BulkAssetDownloadRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Gets downloadable assets from a folder, including optional renditions.
    /// </summary>
    /// <param name="folderId">Folder identifier</param>
    /// <param name="options">Pagination and inclusion options</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Downloadable asset details</returns>
    Task<GetDownloadableAssetsByFolderIdResponse?> GetDownloadableAssetsByFolderIdAsync(string folderId, GetDownloadableAssetsByFolderIdRequestOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Creates a new folder within a location (space or another folder).
    /// </summary>
    /// <param name="request">Folder creation request containing location and name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created folder response</returns>
    Task<CreateFolderResponse?> CreateFolderAsync(CreateFolderRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Move folders into a destination folder.
    /// </summary>
    /// <param name="request">Move request containing folder IDs and destination folder ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the operation</returns>
    Task MoveFoldersAsync(MoveFoldersRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Move assets into a destination folder.
    /// </summary>
    /// <param name="request">Move request containing asset IDs and destination folder ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the operation</returns>
    Task MoveAssetsAsync(MoveAssetsRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Update a folder's name and/or description.
    /// </summary>
    /// <param name="folderId">Folder identifier</param>
    /// <param name="request">Update request containing optional name and description</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the operation</returns>
    Task UpdateFolderAsync(string folderId, UpdateFolderRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Update an asset's name and/or description.
    /// </summary>
    /// <param name="assetId">Asset identifier</param>
    /// <param name="request">Update request containing optional name and description</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the operation</returns>
    Task UpdateAssetAsync(string assetId, UpdateAssetRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Move folders to the trash and recursively trash sub-folders and assets.
    /// </summary>
    /// <param name="request">Trash request containing folder IDs</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the operation</returns>
    Task TrashFoldersAsync(TrashFoldersRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Move assets to the trash.
    /// </summary>
    /// <param name="request">Trash request containing asset IDs</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the operation</returns>
    Task TrashAssetsAsync(TrashAssetsRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Permanently delete assets identified by their unique ids.
    /// </summary>
    /// <param name="request">Delete request containing asset IDs</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task representing the operation</returns>
    Task DeleteAssetsAsync(DeleteAssetsRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Searches for events within a specific time range and optional event type filter.
    /// </summary>
    Task<CiApiListResponse<CiApiEvent>> SearchEventsAsync(SearchEventsRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// On a failed response this returns the body instead of throwing, because the handler exempts
    /// the assets/details/bulk path.
    /// </summary>
    Task<CiApiListResponse<CiAssetDto>> GetBulkAssetDetails(BulkAssetDetailsRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Also exempt from throwing in the handler, via the folders/details/bulk path.
    /// </summary>
    Task<BulkFolderDetailsResponse> GetBulkFolderDetails(BulkFolderDetailsRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the full tree of folders for a given folder.
    /// </summary>
    /// <param name="folderId">Root folder identifier</param>
    /// <param name="limit">Maximum number of items to retrieve (default 10,000)</param>
    /// <param name="offset">Offset for pagination (default 0)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Folder tree information</returns>
    Task<FolderTreeInfo?> GetFolderTreeAsync(string folderId, long limit = 10000, long offset = 0, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates a single asset using the bulk upload asset endpoint.
    /// </summary>
    Task<CreateAssetResponseItem?> CreateAssetAsync(CreateAssetItem item, CancellationToken cancellationToken);

    /// <summary>
    /// Creates multiple assets using the bulk upload asset endpoint.
    /// </summary>
    Task<CreateAssetResponse?> CreateAssetsAsync(List<CreateAssetItem> items, CancellationToken cancellationToken);

    /// <summary>
    /// Refreshes the access token using a refresh token.
    /// </summary>
    Task<TokenResponse?> RefreshTokenAsync(string refreshToken, string clientId, CancellationToken cancellationToken);

    /// <summary>
    /// isCatalog picks the catalog form of the space; extraFields is optional and comes last
    /// because of its default.
    /// </summary>
    Task<Space> GetSpaceAsync(string spaceId, bool isCatalog, CancellationToken cancellationToken, string? extraFields = null);

    /// <summary>
    /// Create a multipart upload session to upload one or more files to Ci Digital Asset Management.
    /// </summary>
    Task<CreateUploadSessionResponse?> CreateUploadSessionAsync(CreateUploadSessionRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Refresh the temporary AWS credentials for an upload session.
    /// </summary>
    Task<UploadSessionCredentials?> RefreshUploadSessionCredentialsAsync(string uploadPackageId, CancellationToken cancellationToken);

    /// <summary>
    /// Bulk get folder details from generic endpoint
    /// </summary>
    Task<CiBulkResponse<FolderContentItem>> BulkGetFolderDetailsAsync(BulkGetFolderDetailsRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the parents of the requested folders in the same bulk response shape as
    /// BulkGetFolderDetailsAsync.
    /// </summary>
    Task<CiBulkResponse<FolderContentItem>> GetFolderParentsAsync(GetFolderParentsRequest request, CancellationToken cancellationToken);
}
