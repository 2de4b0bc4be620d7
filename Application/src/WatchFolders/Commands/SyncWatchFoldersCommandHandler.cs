/*
 * Picks up to 50 pending watch files created by the current user in enabled watch folders, groups
 * them by CI space and watch folder, and queues one transfer batch per group. Before grouping work
 * starts, one bulk CI lookup fetches status, size and checksum for every referenced asset. For
 * uploads, files whose asset has failed are marked Failed and files whose asset is still in
 * progress stay Pending. Each remaining file becomes InProgress, and the batch and audit entries
 * are sent through MediatR. The context is saved once per group, so earlier groups stay saved if a
 * later one throws.
 */
using CiApi;
using CiApi.Models;
using CiApi.Models.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Application.Batches.Commands;
using Application.Common.Interfaces;
using Application.Users;
using Domain.Entities;
using Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Application.WatchFolders.Commands;

/// <summary>
/// Handles the sync command. Its state is the injected services; nothing is kept between calls.
/// </summary>
public class SyncWatchFoldersCommandHandler : IRequestHandler<SyncWatchFoldersCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ISender _sender;
    /// <summary>
    /// Supplies the user id that limits the query to files this user created.
    /// </summary>
    private readonly ICurrentUser _currentUser;
    private readonly ICiApiClient _ciApi;
    private readonly ILogger<SyncWatchFoldersCommandHandler> _logger;

    public SyncWatchFoldersCommandHandler(
        IApplicationDbContext context,
        ISender sender,
        ICurrentUser user,
        ICiApiClient ciApi,
        ILogger<SyncWatchFoldersCommandHandler> logger)
    {
        _context = context;
        _sender = sender;
        _currentUser = user;
        _ciApi = ciApi;
        _logger = logger;
    }

    public async Task Handle(SyncWatchFoldersCommand request, CancellationToken cancellationToken)
    {
        // Caps one run at 50 files. Files beyond the cap remain Pending for a later run.
        const int batchSize = 50;
        var potentialList = await _context.WatchFiles.Include(wf => wf.WatchDirectory)
            .ThenInclude(wd => wd.WatchFolder)
                    .Where(wf => wf.WatchDirectory.WatchFolder.Status == WatchFolderStatus.Enabled && wf.WatchDirectory.CiFolderId != null && wf.CreatedById == _currentUser.GetUserId() && wf.SyncStatus == WatchFolderSyncStatus.Pending)
                    .Take(batchSize)
                    .GroupBy(wf => new { wf.WatchDirectory.WatchFolder.CiSpaceId, wf.WatchDirectory.WatchFolderId })
                    .ToListAsync(cancellationToken);

        // With nothing pending, no CI call is made and nothing is saved.
        if (potentialList.Count == 0)
        {
            return;
        }

        // Any exception is logged and swallowed, so the command itself does not fail. Groups saved
        // before the error keep their changes.
        try
        {
            _logger.LogInformation("Found {Count} watch files to sync", potentialList.Sum(g => g.Count()));

            // Collect all CiAssetIds from all groups to validate uploads against actual CI status.
            var allCiAssetIds = potentialList.SelectMany(g => g.Select(wf => wf.CiAssetId)).Where(id => id is not null).ToList();
            // Stays empty when no file has an asset id. Lookups then miss, and sizes come from the
            // watch files.
            var ciAssets = new Dictionary<string, CiAssetDto>();
            if (allCiAssetIds.Count > 0)
            {
                var bulkResponse = await _ciApi.GetBulkAssetDetails(new BulkAssetDetailsRequest
                {
                    AssetIds = allCiAssetIds,
                    Fields = ["Id", "Status", "Size", "Md5Checksum", "CreatedOn"]
                }, cancellationToken);
                // Keys the lookup by asset id. A duplicate id in the response makes ToDictionary
                // throw, and the catch below ends the run.
                ciAssets = bulkResponse.Items.ToDictionary(a => a.Id!, a => a);
            }

            foreach (var group in potentialList)
            {
                // All files in a group share a watch folder, so the first file's folder direction
                // applies to the whole group.
                var direction = group.First().WatchDirectory.WatchFolder.Direction == WatchFolderDirection.DownloadFromCi
                    ? TransferDirection.Download
                    : TransferDirection.Upload;

                // The failed-asset filter runs before the in-progress check. An asset reporting
                // failure is therefore marked Failed rather than deferred.
                var items = group.ToList();

                // For upload transfers (ToCI), fail files whose CI asset is in a failed state.
                items = await FilterOutFailedAssetsAsync(items, ciAssets, direction, cancellationToken);

                // For upload transfers, skip files whose CI asset is still in progress — wait for the next sync cycle.
                items = await WaitForInProgressAssetsAsync(items, ciAssets, direction, cancellationToken);

                // A group whose files were all failed or deferred queues no batch and skips the
                // counter reset here. Its status changes are saved before moving on.
                if (items.Count == 0)
                {
                    // Persists the Failed and Pending changes made by the two filters, since no
                    // later save runs for this group.
                    await _context.SaveChangesAsync(cancellationToken);
                    continue;
                }

                foreach (var file in items)
                {
                    // Set before the batch is sent, but saved only after the batch and audit
                    // commands succeed.
                    file.SyncStatus = WatchFolderSyncStatus.InProgress;
                    await _sender.Send(new RecordAuditEntryCommand(
                        "Transfer started.",
                        file.WatchDirectory.WatchFolderId,
                        WatchAuditEventCategory.Planning,
                        file.Path), cancellationToken);
                }

                // Batch-level destination and directory fields come from the group's first file.
                // Each item keeps its own directory and CI folder ids.
                var batchCommand = new CreateBatchTransferCommand
                {
                    CiSpaceId = group.Key.CiSpaceId,
                    Direction = direction,
                    IsCatalog = false,
                    OverrideExistingFiles = true,
                    Items = items.Select(file =>
                    {
                        // A null asset id becomes an empty key, which is expected to miss the
                        // lookup. The asset is then null, the checksum is null and Size falls back
                        // to the watch file. For example, a new local file with Size 2048 and no
                        // asset gets Size 2048.
                        ciAssets.TryGetValue(file.CiAssetId ?? "", out var asset);
                        return new BatchItemDto
                        {
                            Id = file.CiAssetId,
                            CiMd5Checksum = asset?.Md5Checksum,
                            Path = file.Path,
                            Size = asset?.Size ?? file.Size,
                            Direction = direction,
                            Type = BatchItemType.Asset,
                            Name = file.Name,
                            ParentFolderId = file.WatchDirectory.CiFolderId,
                            WatchFolderId = file.WatchDirectory.WatchFolderId,
                            WatchDirectoryId = file.WatchDirectoryId,
                            WatchFileId = file.Id
                        };
                    }).ToList(),
                    DestinationCiFolderId = group.First().WatchDirectory.CiFolderId,
                    DestinationFolder = direction == TransferDirection.Download ? group.First().WatchDirectory.Path : null,
                    WatchFolderId = group.First().WatchDirectory.WatchFolderId,
                    WatchDirectoryId = group.First().WatchDirectoryId
                };

                await _sender.Send(batchCommand, cancellationToken);

                await _sender.Send(new RecordAuditEntryCommand(
                    $"Queued {items.Count} file(s) for {direction:G} transfer.",
                    group.First().WatchDirectory.WatchFolderId,
                    WatchAuditEventCategory.Planning,
                    group.First().WatchDirectory.WatchFolder.Path), cancellationToken);

                // Commits the InProgress statuses of this group together with any statuses set by
                // the filters.
                await _context.SaveChangesAsync(cancellationToken);

            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing watch folders");
        }
    }

    /// <summary>
    /// For upload transfers: sets files whose CI asset is still in progress back to Pending and leaves them
    /// out of the current batch. Files without an asset or whose asset is unknown to CI are passed through
    /// unchanged. For FromCI transfers the list is returned unchanged.
    /// </summary>
    private async Task<List<WatchFile>> WaitForInProgressAssetsAsync(
        List<WatchFile> watchFiles,
        Dictionary<string, CiAssetDto> ciAssets,
        TransferDirection direction,
        CancellationToken cancellationToken)
    {
        // Downloads skip the status check and return the same list instance.
        if (direction == TransferDirection.Download) return watchFiles;

        var result = new List<WatchFile>();
        foreach (var file in watchFiles)
        {
            // Files with no asset id or an asset id missing from the bulk response pass through
            // unchanged, so they are still uploaded.
            if (file.CiAssetId is null) { result.Add(file); continue; }
            if (!ciAssets.TryGetValue(file.CiAssetId, out var asset)) { result.Add(file); continue; }
            if (asset.IsInProgress())
            {
                _logger.LogInformation(
                    "Set the SyncStatus of watch file {WatchFileId} to Pending because the corresponding asset {AssetId} is in progress in CI",
                    file.Id, file.CiAssetId);
                // Only the tracked entity changes here. The caller's SaveChangesAsync persists it,
                // and the next sync run picks the file up again.
                file.SyncStatus = WatchFolderSyncStatus.Pending;
                await _sender.Send(new RecordAuditEntryCommand(
                    $"Waiting - asset \"{file.CiAssetId}\" is still being processed in CI.",
                    file.WatchDirectory.WatchFolderId,
                    WatchAuditEventCategory.Planning,
                    file.Path), cancellationToken);
                continue;
            }
            result.Add(file);
        }
        return result;
    }

    /// <summary>
    /// Drops upload files whose CI asset reports a failed state, marking each one Failed with an
    /// audit entry. Download lists are returned unchanged. Files with no asset id, or with an asset
    /// missing from the lookup, are kept. The method saves nothing; the caller does.
    /// </summary>
    private async Task<List<WatchFile>> FilterOutFailedAssetsAsync(
        List<WatchFile> watchFiles,
        Dictionary<string, CiAssetDto> ciAssets,
        TransferDirection direction,
        CancellationToken cancellationToken)
    {
        if (direction == TransferDirection.Download) return watchFiles;

        var result = new List<WatchFile>();
        foreach (var file in watchFiles)
        {
            if (file.CiAssetId is null) { result.Add(file); continue; }
            if (!ciAssets.TryGetValue(file.CiAssetId, out var asset)) { result.Add(file); continue; }
            if (asset.IsFailed())
            {
                _logger.LogWarning("Set the SyncStatus of watch file {WatchFileId} to Failed because the corresponding asset {AssetId} is in failed state in CI",
                    file.Id, file.CiAssetId);
                // A Failed status takes the file out of the Pending query, so later runs do not
                // retry it.
                file.SyncStatus = WatchFolderSyncStatus.Failed;
                await _sender.Send(new RecordAuditEntryCommand(
                    $"Skipped - asset \"{file.CiAssetId}\" is in a failed state in CI.",
                    file.WatchDirectory.WatchFolderId,
                    WatchAuditEventCategory.Planning,
                    file.Path), cancellationToken);
                continue;
            }
            result.Add(file);
        }
        return result;
    }
}
