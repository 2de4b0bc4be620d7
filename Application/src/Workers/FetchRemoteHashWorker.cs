/*
 * Fills in missing remote MD5 checksums for the current user's transferred assets. Each run loads
 * up to 50 candidate items through one service scope and releases that scope. It then asks the CI
 * API for all their remote assets in a single bulk request. Each item either gets its checksum or
 * is marked failed, and the changes are saved through a second, fresh scope that re-attaches the
 * items.
 */
using Application.Common.Interfaces;
using CiApi;
using CiApi.Models;
using CiApi.Models.Entities;
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Application.Workers;

public class FetchRemoteHashWorker(
    IServiceScopeFactory scopeFactory,
    Users.ICurrentUser user,
    ICiApiClient ciApi,
    ILogger<FetchRemoteHashWorker> logger) : WorkerBase<FetchRemoteHashWorker>(user, logger)
{
    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        const int batchSize = 50;

        var scope = scopeFactory.CreateAsyncScope();
        try
        {
            List<BatchItem> items;
            {
                var context = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

                // Candidates are asset items whose transfer completed, whose verification is still
                // pending or failed, and that have a remote id but no checksum yet. Items in a
                // batch still in progress are excluded. The oldest come first, capped at
                // batchSize.
                items = await context.BatchItems
                    .Include(i => i.Batch)
                    .Where(i => i.CreatedById == user.GetUserId())
                    .Where(i => i.Type == BatchItemType.Asset)
                    .Where(i => i.TransferStatus == TransferStatus.Completed)
                    .Where(i => i.VerificationStatus == VerificationStatus.Verifying ||
                                i.VerificationStatus == VerificationStatus.Failed)
                    .Where(i => string.IsNullOrWhiteSpace(i.CiMd5Checksum))
                    .Where(i => i.Batch.TransferStatus != BatchTransferStatus.InProgress &&
                                i.Batch.TransferStatus != BatchTransferStatus.InProgress)
                    .Where(i => i.CiId != null)
                    .OrderBy(i => i.CreatedOn)
                    .Take(batchSize)
                    .ToListAsync(stoppingToken);
            }

            // With nothing to fetch, the finally block still disposes the scope.
            if (items.Count == 0)
            {
                return;
            }

            logger.LogInformation("Fetching remote hashes for {Count} items", items.Count);

            await scope.DisposeAsync();

            var ids = items.Select(i => i.CiId).Where(id => id != null).ToList();

            // Requests only the fields read below: the id for matching, the status for IsFailed,
            // and the checksum.
            var request = new BulkAssetDetailsRequest
            {
                AssetIds = ids,
                Fields =
                [
                    nameof(CiApi.Models.Entities.CiAssetDto.Id),
                    nameof(CiApi.Models.Entities.CiAssetDto.Status),
                    nameof(CiApi.Models.Entities.CiAssetDto.CreatedOn),
                    nameof(CiApi.Models.Entities.CiAssetDto.Md5Checksum)
                ]
            };

            var response = await ciApi.GetBulkAssetDetails(request, stoppingToken);
            // Keyed by remote id so each item finds its asset directly. A repeated id in the
            // response makes ToDictionary throw, which ends the run before anything is saved.
            var assetDict = response.Items.ToDictionary(a => a.Id!, a => a);

            foreach (var item in items)
            {
                // An item whose asset is absent from the response gets no checksum and is marked
                // failed.
                if (!assetDict.TryGetValue(item.CiId!, out var details))
                {
                    logger.LogWarning(
                        "Failed to fetch details for asset {AssetId}. Marking item {ItemId} as failed.",
                        item.CiId, item.Id);
                    item.Fail();
                    continue;
                }

                if (details.IsFailed())
                {
                    logger.LogWarning(
                        "Asset {AssetId} is in failed state. Marking item {ItemId} as failed.",
                        item.CiId, item.Id);
                    item.Fail();
                    continue;
                }

                // A non-blank checksum keeps the item out of later runs, because the query above
                // only selects items whose CiMd5Checksum is empty or whitespace.
                item.CiMd5Checksum = details.Md5Checksum;
            }

            // The first context went away with its scope, so the modified items are attached to a
            // new context before saving.
            await using var scope2 = scopeFactory.CreateAsyncScope();
            var context2 = scope2.ServiceProvider.GetRequiredService<IApplicationDbContext>();
            context2.TrackEntities(items);
            await context2.SaveChangesAsync(stoppingToken);
        }
        finally
        {
            await scope.DisposeAsync();
        }
    }

    protected override int GetIntervalDelay()
    {
        // A 5000 ms interval, that is, five seconds.
        return 5000;
    }
}
