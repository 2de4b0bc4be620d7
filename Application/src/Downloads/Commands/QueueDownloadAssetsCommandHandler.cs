/*
 * Picks the current user's next ready download assets from in-progress batches and registers their
 * batches with the transfer tracker. It then gathers the part numbers already completed for each
 * item, marks the picked items in progress in one bulk update, and returns the items with those
 * parts. In-progress items missing from the caller's tracked list are picked again, ahead of
 * queued ones.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Domain.Enums;
using EFCore.BulkExtensions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Application.Downloads.Commands;

public class QueueDownloadAssetsCommandHandler(IApplicationDbContext context, ICurrentUser user, ITransferTracker transferTracker) : IRequestHandler<QueueDownloadAssetsCommand, QueueDownloadAssetsResponse>
{
    public async Task<QueueDownloadAssetsResponse> Handle(QueueDownloadAssetsCommand request, CancellationToken cancellationToken)
    {
        // A null list counts as empty, so every in-progress item counts as untracked and can be
        // picked again.
        var trackedItemIds = request.TrackedItemIds ?? new List<long>();

        // Untracked in-progress items come first, then the oldest by CreatedOn, with Id breaking
        // ties. Take caps the result at MaxTasks.
        var itemsToStart = await context.BatchItems
            .AsNoTracking()
            .Where(item => item.CreatedById == user.GetUserId())
            .Where(item => item.Batch.TransferStatus == BatchTransferStatus.InProgress)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.TransferStatus == TransferStatus.Queued || (item.TransferStatus == TransferStatus.InProgress && !trackedItemIds.Contains(item.Id)))
            .Where(item => item.Direction == TransferDirection.Download)
            .Where(item => item.PrepareStatus == PrepareStatus.Ready)
            .OrderBy(item => item.TransferStatus == TransferStatus.InProgress ? 0 : 1)
            .ThenBy(item => item.CreatedOn)
            .ThenBy(item => item.Id)
            .Take(request.MaxTasks)
            .ToListAsync(cancellationToken);

        if (itemsToStart.Count == 0)
        {
            return new QueueDownloadAssetsResponse(new List<Domain.Entities.BatchItem>(), new Dictionary<long, List<int>>());
        }

        var itemIds = itemsToStart.Select(item => item.Id).ToList();

        // One Batch is taken per item, so a batch with several picked items is passed to
        // TrackBatch more than once.
        var batchTransfers = await context.BatchItems
            .AsNoTracking()
            .Where(item => itemIds.Contains(item.Id))
            .Include(item => item.Batch)
            .Select(item => item.Batch)
            .ToListAsync(cancellationToken);

        foreach (var batch in batchTransfers)
        {
            transferTracker.TrackBatch(batch);
        }

        var completedParts = await context.CompletedParts
            .AsNoTracking()
            .Where(part => itemIds.Contains(part.BatchItemId))
            .OrderBy(part => part.BatchItemId)
            .Select(part => new { part.BatchItemId, part.PartNumber })
            .ToListAsync(cancellationToken);

        // Items with no completed parts get no key in this dictionary.
        var completedPartsByItemId = completedParts
            .GroupBy(p => p.BatchItemId)
            .ToDictionary(g => g.Key, g => g.Select(p => p.PartNumber).ToList());

        foreach (var bi in itemsToStart)
        {
            bi.TransferStatus = TransferStatus.InProgress;
        }

        // Only TransferStatus is written. The items were read without tracking, so this bulk
        // update is what saves the change.
        await context.BulkUpdateEntitiesAsync(itemsToStart, new BulkConfig
        {
            PropertiesToInclude = new List<string> { "TransferStatus" }
        }, cancellationToken: cancellationToken);

        return new QueueDownloadAssetsResponse(itemsToStart, completedPartsByItemId);
    }
}
