/*
 * Returns one page of audit entries from the current user's watch folders as DTOs. An entry is
 * included if its resource path starts with the given path, its CiId equals the given one, or it
 * belongs to the given folder. The MediatR-style handler filters, sorts by CreatedOn and projects
 * the rows, then hands the query to PaginatedListAsync.
 */
namespace Application.WatchFolders.Queries;

/// <summary>
/// Category carries the entry's category as text, from ToString on the entity value.
/// </summary>
public record WatchAuditEntryDto(
    long Id,
    string? CiId,
    string Message,
    string ResourcePath,
    string? PreviousResourcePath,
    string Category,
    DateTime CreatedOn);

/// <summary>
/// Defaults give the first page of 50 entries, newest first. A null WatchFolderId disables only the
/// folder-id filter.
/// </summary>
public record GetWatchAuditEntriesQuery(
    string Path,
    string CiId,
    long? WatchFolderId,
    int PageNumber = 1,
    int PageSize = 50,
    QueryOrderDirection OrderDirection = QueryOrderDirection.Desc) : IRequest<PaginatedList<WatchAuditEntryDto>>;

public class GetWatchAuditEntriesQueryHandler : IRequestHandler<GetWatchAuditEntriesQuery, PaginatedList<WatchAuditEntryDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _currentUser;

    public GetWatchAuditEntriesQueryHandler(IApplicationDbContext context, ICurrentUser currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Sorting comes before projection and paging, so page boundaries follow CreatedOn order in the
    /// chosen direction.
    /// </summary>
    public async Task<PaginatedList<WatchAuditEntryDto>> Handle(GetWatchAuditEntriesQuery request, CancellationToken cancellationToken)
    {
        // Read-only query, so change tracking is turned off. Only the current user's watch folders
        // are searched, and an empty path matches nothing.
        var dtoQuery = _context.WatchAuditEntries
            .AsNoTracking()
            .Where(entry => entry.WatchFolder!.CreatedById == _currentUser.GetUserId())
            .Where(entry => request.Path != "" && entry.ResourcePath.StartsWith(request.Path) || (entry.CiId != null && entry.CiId == request.CiId) || request.WatchFolderId != null && entry.WatchFolderId == request.WatchFolderId)
            .OrderByDir(x => x.CreatedOn, request.OrderDirection)
            .Select(entry => new WatchAuditEntryDto(
                entry.Id,
                entry.CiId,
                entry.Message,
                entry.ResourcePath,
                entry.PreviousResourcePath,
                entry.Category.ToString(),
                entry.CreatedOn
            ));

        // Execute paginated query
        return await dtoQuery.PaginatedListAsync(request.PageNumber, request.PageSize);
    }
}
