/*
 * Returns one page of the current user's batch items as TransferDto rows. Handle builds a single
 * query in order: it limits rows to items the current user created, applies the requested sort,
 * and adds a filter for each request field that is set. The query is then projected and paged in
 * the database. A watch-directory filter first loads that directory's subtree ids, and a
 * folder-path filter first looks up the folder item's id.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Application.Common.Extensions;
using System.Linq.Expressions;
using Application.Services;

namespace Application.Transfers.Queries;

public class GetTransfersQueryHandler : IRequestHandler<GetTransfersQuery, PaginatedList<TransferDto>>
{
    private readonly ICurrentUser currentUser;
    private readonly IApplicationDbContext context;
    private readonly IMapper mapper;

    public GetTransfersQueryHandler(ICurrentUser currentUser, IApplicationDbContext context, IMapper mapper, ITransferTracker transferTracker)
    {
        this.currentUser = currentUser;
        this.context = context;
        this.mapper = mapper;
    }

    public async Task<PaginatedList<TransferDto>> Handle(GetTransfersQuery request, CancellationToken cancellationToken)
    {
        // Every later filter narrows this base query, so results never include other users' items.
        var queryable = context.BatchItems
            .Where(batch => batch.CreatedById == currentUser.GetUserId());

        // An OrderBy value not listed here falls back to newest first and ignores the requested
        // OrderDirection.
        queryable = request.OrderBy switch
        {
            QueryOrderField.CreatedOn => queryable.OrderByDir(x => x.CreatedOn, request.OrderDirection),
            QueryOrderField.Name => queryable.OrderByDir(x => x.Name, request.OrderDirection),
            QueryOrderField.Size => queryable.OrderByDir(x => x.Size, request.OrderDirection),
            QueryOrderField.Status => queryable.OrderByDir(x => x.TransferStatus, request.OrderDirection),
            _ => queryable.OrderByDir(x => x.CreatedOn, QueryOrderDirection.Desc),
        };

        if (request.BatchId != null)
        {
            queryable = queryable.Where(item => item.BatchId == request.BatchId.Value);
        }

        // A null or empty list adds no filter, so it means any value rather than no value.
        if (request.Types?.Any() ?? false)
        {
            queryable = queryable.Where(item => request.Types.Contains(item.Type));
        }

        if (request.Names?.Any() ?? false)
        {
            queryable = queryable.Where(item => request.Names.Contains(item.Name));
        }

        if (request.Status?.Any() ?? false)
        {
            queryable = queryable.Where(item => request.Status.Contains(item.TransferStatus));
        }

        if (request.TransferDirection != null)
        {
            // The two enum values are compared by their integer values, so both enum types must
            // keep the same numbering for this match to hold.
            queryable = queryable.Where(item => (int)item.Direction == (int)request.TransferDirection.Value);
        }

        if (request.WatchFolderId != null)
        {
            queryable = queryable.Where(item => item.WatchFolderId == request.WatchFolderId.Value);
        }

        if (request.WatchDirectoryId != null)
        {
            // The list holds the given directory and its descendants, and items with no watch
            // directory are excluded.
            var subtreeIds = await GetSubtreeDirectoryIdsAsync(request.WatchDirectoryId.Value, cancellationToken);
            queryable = queryable.Where(item => item.WatchDirectoryId != null && subtreeIds.Contains(item.WatchDirectoryId.Value));
        }

        if (request.WatchFileId != null)
        {
            queryable = queryable.Where(item => item.WatchFileId == request.WatchFileId.Value);
        }

        if (!string.IsNullOrWhiteSpace(request.FolderPath))
        {
            var folderId = await context.BatchItems
                .Where(item => item.CreatedById == currentUser.GetUserId() && item.Path == request.FolderPath)
                .Select(item => item.Id)
                .FirstOrDefaultAsync(cancellationToken);
            // No item with that path for this user leaves folderId at 0, and the result is an
            // empty page rather than an unfiltered one.
            if (folderId == default)
            {
                return PaginatedList<TransferDto>.Empty(request.PageNumber, request.PageSize);
            }
            // This matches only direct children of the folder, not items further down.
            queryable = queryable.Where(batch => batch.ParentId == folderId);
        }

        return await queryable
            .ProjectTo<TransferDto>(mapper.ConfigurationProvider)
            .PaginatedListAsync(request.PageNumber, request.PageSize);
    }

    private async Task<List<long>> GetSubtreeDirectoryIdsAsync(long rootId, CancellationToken cancellationToken)
    {
        const int maxRows = 10_000;
        // The recursive CTE starts at rootId and repeatedly adds directories whose parent is
        // already in Subtree; LIMIT caps the rows it can produce.
        FormattableString sql = $"""
            WITH RECURSIVE Subtree AS (
                SELECT Id FROM WatchDirectories WHERE Id = {rootId}
                UNION ALL
                SELECT wd.Id FROM WatchDirectories wd
                INNER JOIN Subtree s ON wd.ParentWatchDirectoryId = s.Id
                LIMIT {maxRows}
            )
            SELECT Id FROM Subtree
            """;
        // Because sql is a FormattableString, SqlQuery sends rootId and maxRows as parameters
        // rather than pasting them into the SQL text.
        return await context.Database.SqlQuery<long>(sql).ToListAsync(cancellationToken);
    }
}
