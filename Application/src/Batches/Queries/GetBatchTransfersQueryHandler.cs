/*
 * Returns one page of the current user's batch transfers that are not tied to a watch folder,
 * optionally filtered by status and direction and sorted by a chosen field. Handle builds the
 * query, projects it to BatchTransferDto and paginates it. It then passes the page to
 * MapTransferStatsAsync, which fills in each row's count of running transfers with a second query.
 */
using Application.Common.Extensions;
using Application.Common.Interfaces;
using Application.Common.Mappings;
using Application.Common.Models;
using Application.Services;
using Application.Users;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.Batches.Queries;

public class GetBatchTransfersQueryHandler
    : IRequestHandler<GetBatchTransfersQuery, PaginatedList<BatchTransferDto>>
{
    private readonly ICurrentUser _currentUser;
    private readonly IApplicationDbContext _context;
    private readonly IMapper _mapper;

    public GetBatchTransfersQueryHandler(
        ICurrentUser currentUser,
        IApplicationDbContext context,
        IMapper mapper,
        ITransferTracker transferTracker
    )
    {
        _currentUser = currentUser;
        _context = context;
        _mapper = mapper;
    }

    public async Task<PaginatedList<BatchTransferDto>> Handle(
        GetBatchTransfersQuery request,
        CancellationToken cancellationToken
    )
    {
        // No tracking is needed because the entities are only read and projected. Rows with a
        // WatchFolderId are excluded.
        var query = _context
            .BatchTransfers.AsNoTracking()
            .Where(batch =>
                batch.CreatedById == _currentUser.GetUserId() && batch.WatchFolderId == null
            );

        // An unrecognised OrderBy value falls back to newest first, and the requested direction is
        // ignored in that case.
        query = request.OrderBy switch
        {
            QueryOrderField.CreatedOn => query.OrderByDir(x => x.CreatedOn, request.OrderDirection),
            QueryOrderField.Name => query.OrderByDir(x => x.Name, request.OrderDirection),
            QueryOrderField.FileCount => query.OrderByDir(x => x.FileCount, request.OrderDirection),
            QueryOrderField.Size => query.OrderByDir(x => x.Size, request.OrderDirection),
            QueryOrderField.Status => query.OrderByDir(x => x.TransferStatus, request.OrderDirection),
            _ => query.OrderByDir(x => x.CreatedOn, QueryOrderDirection.Desc),
        };

        // A null or empty Status list applies no status filter, so every status is returned.
        if (request.Status?.Any() is true)
        {
            query = query.Where(batch => request.Status.Contains(batch.TransferStatus));
        }

        if (request.TransferDirection is not null)
        {
            // The two direction enums are compared by their integer values, so their numbering
            // must stay aligned.
            query = query.Where(batch => (int)batch.Direction == (int)request.TransferDirection.Value);
        }

        var result = await query
            .ProjectTo<BatchTransferDto>(_mapper.ConfigurationProvider)
            .PaginatedListAsync(request.PageNumber, request.PageSize);

        // This runs after pagination, so the counts are queried only for the rows on the page.
        await MapTransferStatsAsync(result);

        return result;
    }

    private async Task MapTransferStatsAsync(PaginatedList<BatchTransferDto> result)
    {
        var batchIds = result.Items.Select(batch => batch.Id).ToList();
        // An empty page returns early and skips the database round trip.
        if (batchIds.Count == 0)
        {
            return;
        }

        // A single query counts each page batch's Asset items that are InProgress, for example 3
        // of 5 items yields 3.
        var runningCountsRaw = await _context
            .BatchTransfers.Where(batch => batchIds.Contains(batch.Id))
            .Select(batch => new
            {
                BatchId = batch.Id,
                RunningTransferCount = batch.Items.Count(item =>
                    item.Type == BatchItemType.Asset
                    && item.TransferStatus == TransferStatus.InProgress
                ),
            })
            .ToListAsync();

        var runningCounts = runningCountsRaw.ToDictionary(
            sums => sums.BatchId,
            sums => sums
        );

        foreach (var transfer in result.Items)
        {
            // A DTO whose batch is missing from the results keeps its projected count.
            if (runningCounts.TryGetValue(transfer.Id, out var sums))
            {
                transfer.RunningTransfersCount = sums.RunningTransferCount;
            }
        }
    }
}
