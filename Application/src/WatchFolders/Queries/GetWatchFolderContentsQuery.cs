/*
 * Asks for one page of a folder's contents, optionally filtered by sync status, with defaults of
 * ten items, newest first.
 */
namespace Application.WatchFolders.Queries;

public record GetWatchFolderContentsQuery(
    long? FolderId,
    WatchFolderSyncStatus? SyncStatus = null,
    int PageNumber = 1,
    int PageSize = 10,
    QueryOrderField OrderBy = QueryOrderField.CreatedOn,
    QueryOrderDirection OrderDirection = QueryOrderDirection.Desc
) : IRequest<PaginatedList<ContentItemDto>>;
