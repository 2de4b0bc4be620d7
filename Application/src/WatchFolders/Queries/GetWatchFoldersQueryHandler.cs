/*
 * Answers a paged watch-folder listing for the current user. A single query is built from a user
 * filter, a sort choice and optional status, direction and error filters, and one page of it is
 * loaded and mapped to DTOs. A second database query sums the in-progress batch transfers per
 * folder on that page, and their speed and remaining time are copied onto the matching DTOs. The
 * total count is then taken from the same filtered query without paging.
 */
using Application.Common.Extensions;
using Application.Common.Interfaces;
using Application.Common.Models;
using Application.Users;
using AutoMapper;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public class GetWatchFoldersQueryHandler : IRequestHandler<GetWatchFoldersQuery, PaginatedList<WatchFolderDto>>
{
    private readonly ICurrentUser currentUser;
    private readonly IApplicationDbContext context;
    private readonly IMapper mapper;

    public GetWatchFoldersQueryHandler(ICurrentUser currentUser, IApplicationDbContext context, IMapper mapper)
    {
        this.currentUser = currentUser;
        this.context = context;
        this.mapper = mapper;
    }

    public async Task<PaginatedList<WatchFolderDto>> Handle(GetWatchFoldersQuery request, CancellationToken cancellationToken)
    {
        // Only folders created by the current user are listed. RootDirectory is loaded because the
        // ordering and error filters below read its counts.
        IQueryable<WatchFolder> watchFolderQuery = this.context.WatchFolders.AsNoTracking()
            .Include(t => t.RootDirectory)
            .Where(t => t.CreatedById == this.currentUser.GetUserId());

        switch (request.OrderBy)
        {
            case QueryOrderField.CreatedOn:
                watchFolderQuery = watchFolderQuery.OrderByDir(x => x.CreatedOn, request.OrderDirection);
                break;
            case QueryOrderField.Name:
                watchFolderQuery = watchFolderQuery.OrderByDir(x => x.Name, request.OrderDirection);
                break;
            case QueryOrderField.FileCount:
                watchFolderQuery = watchFolderQuery.OrderByDir(x => x.RootDirectory!.FileCount, request.OrderDirection);
                break;
            case QueryOrderField.Size:
                watchFolderQuery = watchFolderQuery.OrderByDir(x => x.RootDirectory!.Size, request.OrderDirection);
                break;
            case QueryOrderField.LastActivityOn:
                watchFolderQuery = watchFolderQuery.OrderByDir(x => x.LastActivityOn, request.OrderDirection);
                break;
            // An unset or unlisted order field falls back to newest first and ignores the
            // requested direction.
            default:
                watchFolderQuery = watchFolderQuery.OrderByDir(x => x.CreatedOn, QueryOrderDirection.Desc);
                break;
        }

        if (request.Status.HasValue)
        {
            watchFolderQuery = watchFolderQuery.Where(wf => wf.Status == request.Status!.Value);
        }

        if (request.Direction.HasValue)
        {
            watchFolderQuery = watchFolderQuery.Where(wf => wf.Direction == request.Direction!.Value);
        }

        // A folder has an error when its root directory exists and has at least one failed item. A
        // folder with no root directory counts as error-free.
        if (request.HasError.HasValue)
        {
            watchFolderQuery = request.HasError!.Value ? watchFolderQuery.Where(wf => wf.RootDirectory != null && wf.RootDirectory.FailedCount > 0) : watchFolderQuery.Where(wf => wf.RootDirectory == null || wf.RootDirectory.FailedCount == 0);
        }

        // Page numbers start at 1, so page 3 with a page size of 20 skips 40 rows and takes the
        // next 20.
        List<WatchFolder> watchFolders = await watchFolderQuery
            .Skip((request.PageNumber - 1) * request.PageSize).Take(request.PageSize)
            .ToListAsync(cancellationToken);

        List<WatchFolderDto> watchFolderDtos = this.mapper.Map<List<WatchFolderDto>>(watchFolders);

        Dictionary<long, TransferStatsDto> transferStats = await this.GetWatchFolderSpeedsAsync(watchFolders, cancellationToken);

        // Folders with no in-progress transfer have no dictionary entry and keep the Speed and
        // SecondsRemaining values they got from mapping.
        foreach (WatchFolderDto hostFolderDto in watchFolderDtos)
        {
            if (transferStats.TryGetValue(hostFolderDto.Id, out TransferStatsDto? stats))
            {
                hostFolderDto.Speed = stats.Speed;
                hostFolderDto.SecondsRemaining = stats.SecondsRemaining;
            }
        }

        // The filtered query holds no Skip or Take, so this total covers every matching folder,
        // not just the current page.
        int totalCount = await watchFolderQuery.CountAsync(cancellationToken);

        return new PaginatedList<WatchFolderDto>(watchFolderDtos, totalCount, request.PageNumber, request.PageSize);
    }

    /// <summary>
    /// Maps each folder id to summed stats of its in-progress batch transfers. The ids from the
    /// loaded page limit the query to those folders, and transfers without a folder are skipped.
    /// For example, two in-progress transfers at speeds 5 and 7 on folder 4 give key 4 with speed
    /// 12, and sizes are summed the same way.
    /// </summary>
    private async Task<Dictionary<long, TransferStatsDto>> GetWatchFolderSpeedsAsync(List<WatchFolder> watchFolders, CancellationToken cancellationToken)
    {
        var transferStats = await this.context.BatchTransfers.AsNoTracking()
            .Where(bt => bt.TransferStatus == BatchTransferStatus.InProgress && bt.WatchFolderId != null && watchFolders.Select(wf => wf.Id).Contains(bt.WatchFolderId!.Value))
            .GroupBy(bt => bt.WatchFolderId!.Value)
            .Select(g => new
            {
                WatchFolderId = g.Key,
                Speed = g.Sum(bt => bt.Speed),
                TransferredSize = g.Sum(bt => bt.TransferredSize),
                Size = g.Sum(bt => bt.Size)
            })
            .ToListAsync(cancellationToken);

        // GroupBy keys are unique, so ToDictionary cannot meet a duplicate key. ItemId repeats the
        // folder id.
        return transferStats.ToDictionary(ts => ts.WatchFolderId, ts => new TransferStatsDto
        {
            ItemId = ts.WatchFolderId,
            Speed = ts.Speed,
            TransferredSize = ts.TransferredSize,
            Size = ts.Size
        });
    }
}
