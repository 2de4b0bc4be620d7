namespace Application.WatchFolders.Queries;

public record WatchAuditEntryDto(
    long Id,
    string? CiId,
    string Message,
    string ResourcePath,
    string? PreviousResourcePath,
    string Category,
    DateTime CreatedOn);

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

    public GetWatchAuditEntriesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<PaginatedList<WatchAuditEntryDto>> Handle(GetWatchAuditEntriesQuery request, CancellationToken cancellationToken)
    {
        // Read-only query, so change tracking is turned off.
        var dtoQuery = _context.WatchAuditEntries
            .AsNoTracking()
            .Where(entry => entry.ResourcePath.StartsWith(request.Path) || (entry.CiId != null && entry.CiId == request.CiId) || request.WatchFolderId != null && entry.WatchFolderId == request.WatchFolderId)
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
