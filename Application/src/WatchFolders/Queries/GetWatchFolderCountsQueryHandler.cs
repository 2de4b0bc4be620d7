/*
 * Counts the current user's watch folders by direction, status and error state in one database
 * query, and returns all zeros when the user has none.
 */
using Application.Common.Interfaces;
using Application.Users;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries;

public class GetWatchFolderCountsQueryHandler
    : IRequestHandler<GetWatchFolderCountsQuery, WatchFolderCountsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _currentUser;

    public GetWatchFolderCountsQueryHandler(IApplicationDbContext context, ICurrentUser currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    public async Task<WatchFolderCountsDto> Handle(GetWatchFolderCountsQuery request, CancellationToken cancellationToken)
    {
        // Only folders created by this user are counted.
        var userId = _currentUser.GetUserId();

        // Grouping every row under one constant key yields a single group, so all counts come from
        // one query; with no matching rows there is no group and FirstOrDefaultAsync returns null.
        // A folder with no root directory counts as error-free, so NoError plus Errored equals
        // Total: three folders, one with FailedCount 2, give NoError 2 and Errored 1.
        var counts = await _context.WatchFolders
            .AsNoTracking()
            .Where(wf => wf.CreatedById == userId)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(),
                Uploads = g.Count(f => f.Direction == WatchFolderDirection.UploadToCi),
                Downloads = g.Count(f => f.Direction == WatchFolderDirection.DownloadFromCi),
                Active = g.Count(f => f.Status == WatchFolderStatus.Enabled),
                UpToDate = g.Count(f => f.Status == WatchFolderStatus.Enabled
                    && (f.RootDirectory == null || f.RootDirectory.FailedCount == 0)),
                Paused = g.Count(f => f.Status == WatchFolderStatus.Paused),
                Disabled = g.Count(f => f.Status == WatchFolderStatus.Disabled),
                NoError = g.Count(f => f.RootDirectory == null || f.RootDirectory.FailedCount == 0),
                Errored = g.Count(f => f.RootDirectory != null && f.RootDirectory.FailedCount > 0)
            })
            .FirstOrDefaultAsync(cancellationToken);

        // The null checks turn the empty case into zeros.
        return new WatchFolderCountsDto(
            counts?.Total ?? 0,
            counts?.Uploads ?? 0,
            counts?.Downloads ?? 0,
            counts?.Active ?? 0,
            counts?.UpToDate ?? 0,
            counts?.Paused ?? 0,
            counts?.Disabled ?? 0,
            counts?.NoError ?? 0,
            counts?.Errored ?? 0);
    }
}
