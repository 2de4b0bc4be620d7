/*
 * Builds the current user's transfer dashboard figures from BatchTransfers in two queries: one
 * groups active batches that have no watch folder by direction, for counts and speeds, and the
 * other counts verified batches. A direction with no matching batches yields zeros.
 */
using Application.Common.Interfaces;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.State.Queries;

public class GetApplicationStateQueryHandler(IApplicationDbContext context, ICurrentUser user) : IRequestHandler<GetApplicationStateQuery, ApplicationStateDto>
{
    public async Task<ApplicationStateDto> Handle(GetApplicationStateQuery request, CancellationToken cancellationToken)
    {
        var userId = user.GetUserId();
        // Without a user id no rows could match, so every field is zero and the database is not
        // queried.
        if (!userId.HasValue)        {
            return new ApplicationStateDto
            {
                InProgressDownloadBatchCount = 0,
                InProgressUploadBatchCount = 0,
                CompletedBatchCount = 0,
                DownloadSpeed = 0,
                UploadSpeed = 0,
                PausedBatchCount = 0
            };
        }
        // Only InProgress or Paused batches are grouped, and Speed sums every batch in the group,
        // paused ones included. For example, downloads in progress at speeds 3 and 5 plus one
        // paused upload give DownloadSpeed 8 and PausedBatchCount 1.
        var currentBatchGroups = await context.BatchTransfers
            .Where(batch => batch.CreatedById == userId)
            .Where(batch => batch.TransferStatus == BatchTransferStatus.InProgress || batch.TransferStatus == BatchTransferStatus.Paused)
            .Where(batch => batch.WatchFolderId == null)
            .GroupBy(batch => batch.Direction)
            .Select(g => new
            {
                Direction = g.Key,
                Count = g.Count(),
                InProgressCount = g.Count(batch => batch.TransferStatus == BatchTransferStatus.InProgress),
                PausedCount = g.Where(batch => batch.TransferStatus == BatchTransferStatus.Paused).LongCount(),
                Speed = g.Sum(batch => batch.Speed)
            })
            .ToListAsync(cancellationToken);

        // A direction with no active batches has no group, so these can be null and fall back to 0
        // below.
        var downloadInfo = currentBatchGroups.FirstOrDefault(b => b.Direction == TransferDirection.Download);
        var uploadInfo = currentBatchGroups.FirstOrDefault(b => b.Direction == TransferDirection.Upload);

        // Completed is judged by verification status, not transfer status, and is not limited to
        // active batches.
        var completedBatchCount = await context.BatchTransfers
            .Where(batch => batch.CreatedById == userId)
            .Where(batch => batch.VerificationStatus == VerificationStatus.Verified)
            .Where(batch => batch.WatchFolderId == null)
            .CountAsync(cancellationToken);

        return new ApplicationStateDto()
        {
            InProgressDownloadBatchCount = downloadInfo?.InProgressCount ?? 0,
            InProgressUploadBatchCount = uploadInfo?.InProgressCount ?? 0,
            CompletedBatchCount = completedBatchCount,
            DownloadSpeed = downloadInfo?.Speed ?? 0,
            UploadSpeed = uploadInfo?.Speed ?? 0,
            PausedBatchCount = (downloadInfo?.PausedCount ?? 0) + (uploadInfo?.PausedCount ?? 0),
        };
    }
}
