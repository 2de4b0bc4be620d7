/*
 * Reports transfer status for the current user's items, looked up by content ids. Asset ids are
 * matched directly against batch items. Folder ids go through three steps: a query for root upload
 * folders that are still active or ended recently, a grouped query that totals each root's assets,
 * and an in-memory step that turns those totals into a folder status. Both id lists are trimmed
 * and deduplicated before any query runs, and asset rows come before folder rows in the result.
 */
namespace Application.LocalApi.Queries;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Domain.Entities;
using Domain.Enums;
using Application.Users;

internal static class LocalTransferStatusContentLookup
{
    /// <summary>
    /// Terminal folder transfers stay visible only this long. For example, a batch completed at
    /// 12:00 is returned until 12:10 (UTC) and dropped by queries run after that.
    /// </summary>
    private static readonly TimeSpan RecentTerminalTransferWindow = TimeSpan.FromMinutes(10);

    public static async Task<IReadOnlyList<LocalTransferStatusDto>> GetStatusesAsync(
        IApplicationDbContext context,
        ICurrentUser currentUser,
        IReadOnlyList<string> assetIds,
        IReadOnlyList<string> folderIds,
        CancellationToken cancellationToken)
    {
        // Without a user id nothing can be filtered by owner, so an empty list is returned and no
        // query runs.
        var userId = currentUser.GetUserId();
        if (!userId.HasValue)
        {
            return Array.Empty<LocalTransferStatusDto>();
        }

        // Null lists count as empty. If both lists are empty after cleaning, the database is never
        // queried.
        var normalizedAssetIds = NormalizeIds(assetIds);
        var normalizedFolderIds = NormalizeIds(folderIds);
        if (normalizedAssetIds.Count == 0 && normalizedFolderIds.Count == 0)
        {
            return Array.Empty<LocalTransferStatusDto>();
        }

        // The two lookups are awaited one after the other, so the shared context only runs one
        // query at a time. Asset rows are added first.
        var items = new List<LocalTransferStatusDto>();
        if (normalizedAssetIds.Count > 0)
        {
            items.AddRange(await GetAssetStatusesAsync(context, userId.Value, normalizedAssetIds, cancellationToken));
        }

        if (normalizedFolderIds.Count > 0)
        {
            items.AddRange(await GetFolderStatusesAsync(context, userId.Value, normalizedFolderIds, cancellationToken));
        }

        return items;
    }

    /// <summary>
    /// Matches any batch item created by the user whose CiId is in the list, with no type,
    /// direction or recency filter. The same asset transferred several times gives several rows,
    /// newest first.
    /// </summary>
    private static Task<List<LocalTransferStatusDto>> GetAssetStatusesAsync(
        IApplicationDbContext context,
        long userId,
        List<string> assetIds,
        CancellationToken cancellationToken) =>
        context.BatchItems
            .Where(item => item.CreatedById == userId)
            .Where(item => item.CiId != null && assetIds.Contains(item.CiId))
            .OrderByDescending(item => item.CreatedOn)
            .AsNoTracking()
            .Select(LocalTransferStatusProjection.ToDto)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Folder status is built from root folder rows, not from a single item row.
    /// </summary>
    private static async Task<List<LocalTransferStatusDto>> GetFolderStatusesAsync(
        IApplicationDbContext context,
        long userId,
        List<string> folderIds,
        CancellationToken cancellationToken)
    {
        // The cutoff is computed once on the client and sent to the query as a parameter, so every
        // time comparison uses the same instant.
        var recentTerminalCutoff = DateTime.UtcNow.Subtract(RecentTerminalTransferWindow);
        // A root is kept if its batch is in progress or paused, or if the batch or the root item
        // reached a terminal state at or after the cutoff. Completed batches are checked by
        // CompletedOn, failed or canceled batches by ModifiedOn, and failed or canceled roots by
        // their own timestamps. Failure code and CompletedOn fall back to the batch's values here.
        var roots = await context.BatchItems
            .Where(item => item.CreatedById == userId)
            .Where(item => item.Type == BatchItemType.Folder)
            .Where(item => item.ParentId == null)
            .Where(item => item.Direction == TransferDirection.Upload)
            .Where(item => item.CiId != null && folderIds.Contains(item.CiId))
            .Where(item =>
                item.Batch.TransferStatus == BatchTransferStatus.InProgress
                || item.Batch.TransferStatus == BatchTransferStatus.Paused
                || (item.Batch.TransferStatus == BatchTransferStatus.Completed
                    && item.Batch.CompletedOn != null
                    && item.Batch.CompletedOn >= recentTerminalCutoff)
                || ((item.Batch.TransferStatus == BatchTransferStatus.Failed
                        || item.Batch.TransferStatus == BatchTransferStatus.Canceled)
                    && item.Batch.ModifiedOn != null
                    && item.Batch.ModifiedOn >= recentTerminalCutoff)
                || (item.TransferStatus == TransferStatus.Failed
                    && item.FailedOn != null
                    && item.FailedOn >= recentTerminalCutoff)
                || (item.TransferStatus == TransferStatus.Canceled
                    && item.CanceledOn != null
                    && item.CanceledOn >= recentTerminalCutoff))
            .OrderByDescending(item => item.CreatedOn)
            .AsNoTracking()
            .Select(item => new FolderRootTransferRow
            {
                BatchItemId = item.Id,
                BatchId = item.BatchId,
                CiFolderId = item.CiId!,
                IntegrationInvocationRequestId = item.Batch.IntegrationInvocationRequestId,
                IntegrationInvocationClientRequestId = item.Batch.IntegrationInvocationClientRequestId,
                Name = item.Name,
                Direction = item.Direction,
                RootTransferStatus = item.TransferStatus,
                BatchTransferStatus = item.Batch.TransferStatus,
                PrepareStatus = item.PrepareStatus,
                VerificationStatus = item.VerificationStatus,
                FailureReasonCode = item.FailureReasonCode ?? item.Batch.FailureReasonCode,
                CreatedOn = item.CreatedOn,
                StartedOn = item.StartedOn,
                CompletedOn = item.CompletedOn ?? item.Batch.CompletedOn,
                FailedOn = item.FailedOn
            })
            .ToListAsync(cancellationToken);

        // Returning early skips the asset aggregation query when nothing matched.
        if (roots.Count == 0)
        {
            return new List<LocalTransferStatusDto>();
        }

        // Roots arrive newest first, and in-memory GroupBy keeps that order inside each group, so
        // First picks the newest transfer per folder. For example, roots for "F" created at 09:00
        // and 09:05 leave only the 09:05 one. Ids that differ only in case stay separate.
        var rootFolders = roots
            .GroupBy(folder => folder.CiFolderId, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();

        // Only assets under the roots kept above are totalled, so older transfers of the same
        // folder don't affect the counts.
        var rootFolderItemIds = rootFolders.Select(folder => folder.BatchItemId).ToList();
        // Totals each root's assets in the database. Speed adds up only in-progress items. The
        // failure code is taken from the earliest failure, ordered by FailedOn, then ModifiedOn,
        // then CreatedOn. StartedOn is the earliest start, while CompletedOn and FailedOn are the
        // latest. The result is keyed by root batch item id.
        var assetStats = await context.BatchItems
            .Where(item => item.CreatedById == userId)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.RootFolderId != null && rootFolderItemIds.Contains(item.RootFolderId.Value))
            .GroupBy(item => item.RootFolderId!.Value)
            .Select(group => new FolderAssetTransferStats
            {
                RootFolderId = group.Key,
                AssetCount = group.Count(),
                CompletedAssetCount = group.Count(item => item.TransferStatus == TransferStatus.Completed),
                Size = group.Sum(item => item.Size),
                TransferredSize = group.Sum(item => item.TransferredSize),
                Speed = group.Sum(item => item.TransferStatus == TransferStatus.InProgress ? item.Speed : 0),
                InProgressCount = group.Count(item => item.TransferStatus == TransferStatus.InProgress),
                QueuedCount = group.Count(item => item.TransferStatus == TransferStatus.Queued),
                PendingCount = group.Count(item => item.TransferStatus == TransferStatus.Pending),
                PausedCount = group.Count(item => item.TransferStatus == TransferStatus.Paused),
                FailedCount = group.Count(item => item.TransferStatus == TransferStatus.Failed),
                CanceledCount = group.Count(item => item.TransferStatus == TransferStatus.Canceled),
                FirstFailureReasonCode = group
                    .Where(item => item.TransferStatus == TransferStatus.Failed && item.FailureReasonCode != null)
                    .OrderBy(item => item.FailedOn ?? item.ModifiedOn ?? item.CreatedOn)
                    .Select(item => item.FailureReasonCode)
                    .FirstOrDefault(),
                StartedOn = group.Where(item => item.StartedOn != null)
                    .OrderBy(item => item.StartedOn)
                    .Select(item => item.StartedOn)
                    .FirstOrDefault(),
                CompletedOn = group.Where(item => item.CompletedOn != null)
                    .OrderByDescending(item => item.CompletedOn)
                    .Select(item => item.CompletedOn)
                    .FirstOrDefault(),
                FailedOn = group.Where(item => item.FailedOn != null)
                    .OrderByDescending(item => item.FailedOn)
                    .Select(item => item.FailedOn)
                    .FirstOrDefault()
            })
            .AsNoTracking()
            .ToDictionaryAsync(stats => stats.RootFolderId, cancellationToken);

        // A root with no assets yet gets null stats, which the builders below treat as zero
        // assets.
        return rootFolders
            .Select(root => CreateFolderStatus(root, assetStats.GetValueOrDefault(root.BatchItemId)))
            .ToList();
    }

    /// <summary>
    /// Copies identity fields from the root. Without stats, counts, sizes and speed become 0. The
    /// root's own failure code and timestamps win over the asset totals, which only fill gaps.
    /// </summary>
    private static LocalTransferStatusDto CreateFolderStatus(
        FolderRootTransferRow root,
        FolderAssetTransferStats? stats)
    {
        var size = stats?.Size ?? 0;
        var transferredSize = stats?.TransferredSize ?? 0;
        var speed = stats?.Speed ?? 0;
        // Status comes from the precedence rules below, not straight from the root's stored
        // status.
        var status = ResolveFolderTransferStatus(root, stats);

        return new LocalTransferStatusDto
        {
            BatchItemId = root.BatchItemId,
            BatchId = root.BatchId,
            CiFolderId = root.CiFolderId,
            IntegrationInvocationRequestId = root.IntegrationInvocationRequestId,
            IntegrationInvocationClientRequestId = root.IntegrationInvocationClientRequestId,
            Name = root.Name,
            Type = BatchItemType.Folder,
            Direction = root.Direction,
            TransferStatus = status,
            PrepareStatus = root.PrepareStatus,
            VerificationStatus = root.VerificationStatus,
            FailureReasonCode = root.FailureReasonCode ?? stats?.FirstFailureReasonCode,
            AssetCount = stats?.AssetCount ?? 0,
            CompletedAssetCount = stats?.CompletedAssetCount ?? 0,
            Size = size,
            TransferredSize = transferredSize,
            Speed = speed,
            CreatedOn = root.CreatedOn,
            StartedOn = root.StartedOn ?? stats?.StartedOn,
            CompletedOn = root.CompletedOn ?? stats?.CompletedOn,
            FailedOn = root.FailedOn ?? stats?.FailedOn
        };
    }

    /// <summary>
    /// Batch or root states are checked before asset counts: cancel, then failure, then batch
    /// completion, then pause. Among asset counts, active states come before terminal ones. For
    /// example, with 1 queued and 2 failed assets the folder shows Queued, so a single failure
    /// doesn't mark it failed while work remains.
    /// </summary>
    private static TransferStatus ResolveFolderTransferStatus(
        FolderRootTransferRow root,
        FolderAssetTransferStats? stats)
    {
        // Cancel is checked before failure, so a canceled batch whose root item failed still shows
        // Canceled.
        if (root.BatchTransferStatus == BatchTransferStatus.Canceled || root.RootTransferStatus == TransferStatus.Canceled)
        {
            return TransferStatus.Canceled;
        }

        if (root.BatchTransferStatus == BatchTransferStatus.Failed || root.RootTransferStatus == TransferStatus.Failed)
        {
            return TransferStatus.Failed;
        }

        // Only the batch's completion counts here. A completed root inside a running batch falls
        // through to the asset counts.
        if (root.BatchTransferStatus == BatchTransferStatus.Completed)
        {
            return TransferStatus.Completed;
        }

        if (root.BatchTransferStatus == BatchTransferStatus.Paused || root.RootTransferStatus == TransferStatus.Paused)
        {
            return TransferStatus.Paused;
        }

        // No assets recorded yet: a root whose preparation is Ready shows Queued, otherwise
        // Pending.
        if (stats is null || stats.AssetCount == 0)
        {
            return root.PrepareStatus == PrepareStatus.Ready
                ? TransferStatus.Queued
                : TransferStatus.Pending;
        }

        if (stats.InProgressCount > 0)
        {
            return TransferStatus.InProgress;
        }

        if (stats.QueuedCount > 0)
        {
            return TransferStatus.Queued;
        }

        if (stats.PendingCount > 0)
        {
            return TransferStatus.Pending;
        }

        if (stats.PausedCount > 0)
        {
            return TransferStatus.Paused;
        }

        // Failures are reported only after no asset is active or paused.
        if (stats.FailedCount > 0)
        {
            return TransferStatus.Failed;
        }

        if (stats.CanceledCount > 0)
        {
            return TransferStatus.Canceled;
        }

        // Completed only when every asset is complete. For example, with 5 assets and 4 completed,
        // where the fifth is in none of the states counted above, the result is Pending.
        return stats.CompletedAssetCount == stats.AssetCount
            ? TransferStatus.Completed
            : TransferStatus.Pending;
    }

    /// <summary>
    /// Drops null, empty and whitespace-only ids, trims the rest, then removes exact duplicates.
    /// Because trimming happens first, " a" and "a" merge, but "A" and "a" stay separate.
    /// </summary>
    private static List<string> NormalizeIds(IReadOnlyList<string> ids) =>
        (ids ?? Array.Empty<string>())
        .Where(id => !string.IsNullOrWhiteSpace(id))
        .Select(id => id.Trim())
        .Distinct(StringComparer.Ordinal)
        .ToList();
}
