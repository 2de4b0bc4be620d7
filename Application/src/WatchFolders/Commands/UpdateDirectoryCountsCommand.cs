/*
 * Adds size, file, folder, completed and failed count deltas to one watch directory and to every
 * ancestor up its ParentWatchDirectoryId chain, and resets each updated row's SyncStatus from the
 * new totals. The handler first loads the directory so that an unknown id throws
 * NotFoundException. It then runs a single raw SQL statement, so all rows change together without
 * being loaded into the context.
 */
using Application.Common.Interfaces;
using Ardalis.GuardClauses;
using Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.WatchFolders.Commands;

/// <summary>
/// Deltas are signed and added as given, so negative values lower the totals; CompletedCount and
/// FailedCount default to 0 for callers that only change size or counts.
/// </summary>
public record UpdateDirectoryCountsCommand(long WatchDirectoryId, long SizeDelta, long FileCountDelta, long FolderCountDelta, long CompletedCount = 0, long FailedCount = 0) : IRequest;

public class UpdateDirectoryCountsCommandHandler : IRequestHandler<UpdateDirectoryCountsCommand>
{
    private readonly IApplicationDbContext _context;

    public UpdateDirectoryCountsCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task Handle(UpdateDirectoryCountsCommand request, CancellationToken cancellationToken)
    {
        var watchDirectory = await _context.WatchDirectories.FindAsync(new object[] { request.WatchDirectoryId }, cancellationToken);

        if (watchDirectory == null)
            throw new NotFoundException(nameof(WatchDirectory), nameof(request.WatchDirectoryId));

        // The recursive CTE starts at row {0} and walks parent links upward. SET expressions see
        // the old column values, so the CASE re-adds each delta. WHEN order matters. With
        // FileCount 3, Completed 2, Failed 0 and a completed delta of 1, 3 = 3 with no failures
        // gives Synced. A row with zero files is also Synced.
        var sql = @"
            WITH RECURSIVE Ancestors AS (
                SELECT Id, ParentWatchDirectoryId
                FROM WatchDirectories
                WHERE Id = {0}
                UNION ALL
                SELECT wd.Id, wd.ParentWatchDirectoryId
                FROM WatchDirectories wd
                INNER JOIN Ancestors a ON a.ParentWatchDirectoryId = wd.Id
            )
            UPDATE WatchDirectories
            SET Size = Size + {1},
                FileCount = FileCount + {2},
                FolderCount = FolderCount + {3},
                CompletedCount = CompletedCount + {4},
                FailedCount = FailedCount + {5},
                SyncStatus = CASE
                    WHEN (FileCount + {2}) = 0 OR ((CompletedCount + {4}) = (FileCount + {2}) AND (FailedCount + {5}) = 0) THEN {6}
                    WHEN (FailedCount + {5}) > 0 AND (CompletedCount + {4}) + (FailedCount + {5}) = (FileCount + {2}) THEN {7}
                    WHEN (CompletedCount + {4}) + (FailedCount + {5}) > 0 THEN {8}
                    ELSE {9}
                END
            WHERE Id IN (SELECT Id FROM Ancestors);";

        // The positional arguments fill {0} to {9} as database parameters. The last four are the
        // status codes the CASE selects.
        await _context.Database.ExecuteSqlRawAsync(sql,
            request.WatchDirectoryId,
            request.SizeDelta,
            request.FileCountDelta,
            request.FolderCountDelta,
            request.CompletedCount,
            request.FailedCount,
            2, // Synced
            3, // Error
            1, // Syncing
            0  // Pending
        );
    }
}
