/*
 * Counts the direct child directories and files of one watch folder by sync status, and adds both
 * into one DTO. It implements MediatR's request handler interface and reads through the injected
 * database context. Each of its two read-only queries groups every matching row under a constant
 * key, so the database returns a single row of counts. When nothing matches, FirstOrDefaultAsync
 * yields null and that side counts as zero.
 */
using Application.Common.Interfaces;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Queries
{
    public class GetWatchFolderContentCountsQueryHandler : IRequestHandler<GetWatchFolderContentCountsQuery, WatchFolderContentCountsDto>
    {
        private readonly IApplicationDbContext _context;

        public GetWatchFolderContentCountsQueryHandler(IApplicationDbContext context)
        {
            _context = context;
        }

        public async Task<WatchFolderContentCountsDto> Handle(GetWatchFolderContentCountsQuery request, CancellationToken cancellationToken)
        {
            // Grouping by the constant 1 puts all child directories in one group. Active counts
            // the Pending status, and statuses other than the three named ones appear only in
            // Total.
            var dirCounts = await _context.WatchDirectories
                .AsNoTracking()
                .Where(wd => wd.ParentWatchDirectoryId == request.FolderId)
                .GroupBy(wd => 1)
                .Select(g => new
                {
                    Status = g.Key,
                    Total = g.Count(),
                    Failed = g.Count(wd => wd.SyncStatus == WatchFolderSyncStatus.Failed),
                    Active = g.Count(wd => wd.SyncStatus == WatchFolderSyncStatus.Pending),
                    Completed = g.Count(wd => wd.SyncStatus == WatchFolderSyncStatus.Completed)
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Files are matched by their own directory id, the requested folder, and are counted
            // the same way.
            var fileCounts = await _context.WatchFiles
                .AsNoTracking()
                .Where(wf => wf.WatchDirectoryId == request.FolderId)
                .GroupBy(wf => 1)
                .Select(g => new
                {
                    Status = g.Key,
                    Total = g.Count(),
                    Failed = g.Count(wf => wf.SyncStatus == WatchFolderSyncStatus.Failed),
                    Active = g.Count(wf => wf.SyncStatus == WatchFolderSyncStatus.Pending),
                    Completed = g.Count(wf => wf.SyncStatus == WatchFolderSyncStatus.Completed)
                })
                .FirstOrDefaultAsync(cancellationToken);

            // Example: 3 directories (1 failed) and 5 files (2 completed) give Total 8, Failed 1
            // and Completed 2.
            return new WatchFolderContentCountsDto(
                Total: (dirCounts?.Total ?? 0) + (fileCounts?.Total ?? 0),
                Failed: (dirCounts?.Failed ?? 0) + (fileCounts?.Failed ?? 0),
                Active: (dirCounts?.Active ?? 0) + (fileCounts?.Active ?? 0),
                Completed: (dirCounts?.Completed ?? 0) + (fileCounts?.Completed ?? 0));
        }
    }
}
