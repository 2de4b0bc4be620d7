/*
 * Lists one page of a watch directory's direct child directories and files, optionally filtered by
 * sync status, and adds live transfer figures to each item. Handle checks that the folder exists,
 * joins the projected directory and file rows, sorts them, counts them and fetches one page. Only
 * the ids on that page are then looked up for in-progress transfer totals. Files use a grouped
 * LINQ query, and directories use recursive SQL that sums over each directory's whole subtree. The
 * totals are merged back by id and item type.
 */
using System.Runtime.CompilerServices;
using Application.Common.Interfaces;
using Application.Common.Models;
using Ardalis.GuardClauses;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public class GetWatchFolderContentsQueryHandler : IRequestHandler<GetWatchFolderContentsQuery, PaginatedList<ContentItemDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IMapper _mapper;

    public GetWatchFolderContentsQueryHandler(IApplicationDbContext context, IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
    }

    public async Task<PaginatedList<ContentItemDto>> Handle(GetWatchFolderContentsQuery request, CancellationToken cancellationToken)
    {
        if (request.FolderId == null)
        {
            throw new ArgumentNullException("FolderId", "FolderId cannot be null");
        }

        // The existence check makes an unknown id raise NotFoundException instead of returning an
        // empty page.
        var folderExists = await _context.WatchDirectories
            .AnyAsync(f => f.Id == request.FolderId, cancellationToken);

        if (!folderExists)
        {
            throw new NotFoundException(request.FolderId.Value.ToString(), nameof(WatchDirectory));
        }

        // Only child directories of the requested folder are listed. A null SyncStatus matches
        // every row, and otherwise statuses are compared as integers.
        var directories = _context.WatchDirectories
            .AsNoTracking()
            .Include(directory => directory.WatchFolder)
            .Where(wd => wd.ParentWatchDirectoryId == request.FolderId)
            .Where(wd => request.SyncStatus == null || (int)wd.SyncStatus == (int)request.SyncStatus)
            .ProjectTo<ContentItemDto>(_mapper.ConfigurationProvider);

        // Only files whose own directory is the requested folder are listed, with the same status
        // filter as the directories.
        var files = _context.WatchFiles
            .AsNoTracking()
            .Include(file => file.WatchDirectory.WatchFolder)
            .Where(wf => wf.WatchDirectoryId == request.FolderId)
            .Where(wf => request.SyncStatus == null || (int)wf.SyncStatus == (int)request.SyncStatus)
            .ProjectTo<ContentItemDto>(_mapper.ConfigurationProvider);

        // Fetch paginated data
        var query = directories
            .Concat(files)
            .OrderByField(request.OrderBy, request.OrderDirection);

        // The count runs over the whole sorted union before paging, so totalCount covers every
        // match and not just this page.
        var totalCount = await query.CountAsync(cancellationToken);
        // With PageNumber 3 and PageSize 20, the query skips 40 rows and takes rows 41 to 60.
        // PageNumber 1 skips nothing.
        var paginatedItems = await query
            .Skip((request.PageNumber - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToListAsync(cancellationToken);

        var materializedItems = paginatedItems.ToList();
        var itemIds = materializedItems.Select(i => i.Id).ToList();
        // Both lookups get the same id list, which mixes directory and file ids. The Type check in
        // the merge decides which dictionary each item reads.
        var watchDirectorySpeeds = await GetWatchFolderSpeedsAsync(itemIds, cancellationToken);
        var watchFileSpeeds = await GetWatchFileSpeedsAsync(itemIds, cancellationToken);

        materializedItems.ForEach(i =>
        {
            // An item with no matching entry keeps the Speed and SecondsRemaining values it got
            // from the projection.
            if (i.Type == ContentItemType.Folder && watchDirectorySpeeds.TryGetValue(i.Id, out var speedStats))
            {
                i.Speed = speedStats.Speed;
                i.SecondsRemaining = speedStats.SecondsRemaining;
            }
            else if (i.Type == ContentItemType.File && watchFileSpeeds.TryGetValue(i.Id, out var fileSpeedStats))
            {
                i.Speed = fileSpeedStats.Speed;
                i.SecondsRemaining = fileSpeedStats.SecondsRemaining;
            }
        });

        return new PaginatedList<ContentItemDto>(materializedItems, totalCount, request.PageNumber, request.PageSize);
    }

    /// <summary>
    /// Only batch items with status InProgress and a file id are summed, grouped per file. Files
    /// with no such rows get no dictionary entry.
    /// </summary>
    private async Task<Dictionary<long, TransferStatsDto>> GetWatchFileSpeedsAsync(List<long> watchFileIds, CancellationToken cancellationToken)
    {
        var transferStats = await _context.BatchItems
            .AsNoTracking()
            .Where(bt =>
                bt.TransferStatus == TransferStatus.InProgress &&
                bt.WatchFileId != null &&
                watchFileIds.Contains(bt.WatchFileId.Value))
            .GroupBy(bt => bt.WatchFileId!.Value)
            .Select(g => new
            {
                WatchFileId = g.Key,
                Speed = g.Sum(bt => bt.Speed),
                TransferredSize = g.Sum(bt => bt.TransferredSize),
                Size = g.Sum(bt => bt.Size)
            })
            .ToListAsync(cancellationToken);

        return transferStats.ToDictionary(
            ts => ts.WatchFileId,
            ts => new TransferStatsDto
            {
                ItemId = ts.WatchFileId,
                Speed = ts.Speed,
                TransferredSize = ts.TransferredSize,
                Size = ts.Size
            });
    }

    private async Task<Dictionary<long, TransferStatsDto>> GetWatchFolderSpeedsAsync(List<long> watchDirectoryIds, CancellationToken cancellationToken)
    {
        // Returning early means the SQL below is never built with an empty IN list.
        if (watchDirectoryIds.Count == 0)
        {
            return new Dictionary<long, TransferStatsDto>();
        }

        // The long ids are joined as comma-separated text and placed directly into the SQL.
        var ids = string.Join(",", watchDirectoryIds);
        const int inProgress = 1;
        // LIMIT caps the rows the recursion produces, counted across all roots together.
        // Descendants beyond that cap are not summed.
        const int maxNodes = 10000;

        // Each requested id seeds the CTE as its own root, and each descendant carries that root's
        // id. With root 5, child 7, and two matching transfers on 7 with speeds 3 and 4, the
        // result is RootId 5 with Speed 7. The LEFT JOIN and COALESCE give a root with no matching
        // transfers a row of zeros.
        var sql = $"""
            WITH RECURSIVE Subtree AS (
                SELECT Id, Id AS RootId
                FROM WatchDirectories
                WHERE Id IN ({ids})
                UNION ALL
                SELECT wd.Id, s.RootId
                FROM WatchDirectories wd
                INNER JOIN Subtree s ON wd.ParentWatchDirectoryId = s.Id
                LIMIT {maxNodes}
            )
            SELECT
                s.RootId,
                COALESCE(SUM(bt.Speed), 0)           AS Speed,
                COALESCE(SUM(bt.TransferredSize), 0) AS TransferredSize,
                COALESCE(SUM(bt.Size), 0)            AS Size
            FROM Subtree s
            LEFT JOIN BatchTransfers bt
                ON bt.WatchDirectoryId = s.Id
                AND bt.TransferStatus = {inProgress}
            GROUP BY s.RootId
            """;

        // FormattableStringFactory.Create with no arguments passes the finished text through with
        // no SQL parameters.
        var rows = await _context.Database
            .SqlQuery<SubtreeSpeedRow>(FormattableStringFactory.Create(sql))
            .ToListAsync(cancellationToken);

        // Each root id gives exactly one row, because the query groups by RootId.
        return rows.ToDictionary(
            row => row.RootId,
            row => new TransferStatsDto
            {
                ItemId = row.RootId,
                Speed = row.Speed,
                TransferredSize = row.TransferredSize,
                Size = row.Size
            });
    }
}
