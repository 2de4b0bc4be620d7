/*
 * Picks the current user's upload assets that are ready to transfer, marks them in progress and
 * returns them with the parts already uploaded for each one. The item query runs first. Its IDs
 * then drive two more reads: one fetches the owning batches, which are handed to the transfer
 * tracker, and one fetches completed parts, which are grouped per item. The status change is then
 * written in bulk.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Uploader.Models;

namespace Application.Uploads.Commands;

public class QueueUploadAssetsCommandHandler : IRequestHandler<QueueUploadAssetsCommand, QueueUploadAssetsResponse>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _user;
    private readonly ITransferTracker _transferTracker;

    public QueueUploadAssetsCommandHandler(IApplicationDbContext context, ICurrentUser user, ITransferTracker transferTracker)
    {
        _context = context;
        _user = user;
        _transferTracker = transferTracker;
    }

    public async Task<QueueUploadAssetsResponse> Handle(QueueUploadAssetsCommand request,
        CancellationToken cancellationToken)
    {
        // A null list counts as empty, so every in-progress item is treated as untracked and can
        // be picked again.
        var trackedItemIds = request.TrackedItemIds ?? new List<long>();

        // Items already in progress that the caller is not tracking are re-queued and sorted ahead
        // of new ones. Ties go to the oldest item, then the lowest ID. At most MaxTasks items are
        // taken, and direct S3 uploads need an upload ID first.
        var batchItems = await _context.BatchItems
            .AsNoTracking()
            .Include(item => item.Parent)
            .Where(item => item.CreatedById == _user.GetUserId())
            .Where(item => item.Batch.TransferStatus == BatchTransferStatus.InProgress)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.TransferStatus == TransferStatus.Pending || item.TransferStatus == TransferStatus.Queued ||
                           (item.TransferStatus == TransferStatus.InProgress && !trackedItemIds.Contains(item.Id)))
            .Where(item => item.Direction == TransferDirection.Upload)
            .Where(item => item.Batch.TransferStatus != BatchTransferStatus.Paused)
            .Where(item => item.PrepareStatus == PrepareStatus.Ready)
            .Where(item => !item.UseDirectS3Upload || item.S3UploadId != null)
            .Where(item => item.CiId != null)
            .Where(item => item.ParentCiFolderId != null || (item.Parent != null && item.Parent.CiId != null))
            .OrderBy(item => item.TransferStatus == TransferStatus.InProgress ? 0 : 1)
            .ThenBy(item => item.CreatedOn)
            .ThenBy(item => item.Id)
            .Take(request.MaxTasks)
            .ToListAsync(cancellationToken);

        // No eligible items means no tracking and no writes, only an empty result.
        if (batchItems.Count == 0)
        {
            return new QueueUploadAssetsResponse(new List<BatchItem>(), new Dictionary<long, List<CompletedUploadPart>>());
        }

        var itemIds = batchItems.Select(i => i.Id).ToList();

        // The query yields one batch per item, so a batch shared by three items reaches TrackBatch
        // three times.
        var updatedBatches = await _context.BatchItems
            .AsNoTracking()
            .Where(item => itemIds.Contains(item.Id))
            .Include(item => item.Batch)
            .Select(item => item.Batch)
            .ToListAsync(cancellationToken);

        foreach (var batch in updatedBatches)
        {
            _transferTracker.TrackBatch(batch);
        }

        var completedParts = await _context.CompletedParts
            .AsNoTracking()
            .Where(part => itemIds.Contains(part.BatchItemId))
            .OrderBy(part => part.BatchItemId)
            .Select(part => new { part.BatchItemId, part.PartNumber, part.ETag })
            .ToListAsync(cancellationToken);

        // For example, parts 1 and 2 of item 5 become key 5 with two entries. Items with no parts
        // get no key.
        var completedPartsByItemId = completedParts
            .GroupBy(part => part.BatchItemId)
            .ToDictionary(group => group.Key,
                group => group.Select(part => new CompletedUploadPart
                {
                    PartNumber = part.PartNumber,
                    ETag = part.ETag
                }).ToList());

        // The items were loaded without change tracking, so this change only takes effect through
        // the bulk update below.
        foreach (var batchItem in batchItems)
        {
            batchItem.TransferStatus = TransferStatus.InProgress;
        }

        // Only update the TransferStatus property to avoid race conditions
        await _context.BulkUpdateEntitiesAsync(batchItems, new EFCore.BulkExtensions.BulkConfig
        {
            PropertiesToInclude = new List<string> { nameof(BatchItem.TransferStatus) }
        }, cancellationToken: cancellationToken);

        // Items are returned with their status already set to in progress.
        return new QueueUploadAssetsResponse(batchItems, completedPartsByItemId);
    }
}
