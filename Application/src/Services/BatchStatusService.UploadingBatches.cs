/*
 * Finds the current user's batch transfers that are still in progress and registers each with the
 * status tracker; the constructor supplies the context, user and tracker that the load relies on.
 */
using Application.Common.Interfaces;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Application.Services;

public partial class BatchStatusService : IBatchStatusService
{
    private readonly IUploaderDbContext _uploaderContext;
    private readonly ICurrentUser _currentUser;
    private readonly IBatchStatusTracker _tracker;

    public BatchStatusService(
        IUploaderDbContext uploaderContext,
        ICurrentUser currentUser,
        IBatchStatusTracker tracker)
    {
        _uploaderContext = uploaderContext;
        _currentUser = currentUser;
        _tracker = tracker;
    }

    public async Task LoadUploadingBatchesAsync(CancellationToken cancellationToken)
    {
        // AsNoTracking returns entities detached from the context, so the tracker receives them
        // without change tracking.
        var uploadingBatches = await _uploaderContext.BatchTransfers
            .AsNoTracking()
            .Where(batch => batch.CreatedById == _currentUser.GetUserId())
            .Where(batch => batch.TransferStatus == TransferStatus.InProgress)
            .ToListAsync(cancellationToken);

        // An empty result registers nothing.
        foreach (var batch in uploadingBatches)
            _tracker.TrackBatch(batch);
    }
}
