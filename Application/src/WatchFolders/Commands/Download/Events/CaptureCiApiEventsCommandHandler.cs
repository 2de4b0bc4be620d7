/*
 * Pulls recent remote events for every space watched by the current user's enabled download watch
 * folders. It keeps only the events that touch locally tracked directories or files, and stores
 * each one as a CiEvent row with an audit entry. Handle drives the flow: it works out a start time
 * per space, pages the events in from the API, then fills four lookup dictionaries. Remote asset
 * and folder details are loaded first, then the matching local WatchDirectory and WatchFile rows,
 * and the relevance filter and the Map methods read all four. Because these dictionaries are
 * instance fields shared across the steps, the loaders must run in the order Handle calls them. At
 * the end, every loaded watch folder has its LastEventCaptureTime moved to the moment just before
 * fetching started, whether or not any events were found.
 */
using Application.Common.Extensions;
using Application.Common.Interfaces;
using Application.Users;
using Application.WatchFolders.Extensions;
using CiApi;
using CiApi.Models;
using CiApi.Models.Entities;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Application.WatchFolders.Commands.Download.Events;

/// <summary>
/// The lookup dictionaries below are per-instance state. Handle fills them and the mapping methods
/// read them, so one Handle call relies on no other call changing them on the same instance.
/// </summary>
public class CaptureCiApiEventsCommandHandler(
    IApplicationDbContext dbContext,
    IServiceScopeFactory scopeFactory,
    ICiApiClient ciApiClient,
    ICurrentUser user,
    TimeProvider timeProvider,
    ICurrentUser currentUser,
    ISender sender,
    ILogger<CaptureCiApiEventsCommandHandler> logger)
    : IRequestHandler<CaptureCiApiEventsCommand>
{
    /// <summary>
    /// Event types sent as the API type filter and reapplied to the returned events without regard
    /// to case; MapEvent has one branch for each entry.
    /// </summary>
    private readonly List<string> _eventTypesToCapture =
    [
        "CreateAsset",
        "TrashAsset",
        "UntrashAsset",
        
        "RenameAsset",
        "RenameFolder",
        
        "DeleteAsset",
        
        "CopyAsset",
        "MoveAsset",
        
        "CreateFolder",
        "CopyFolder",
        "TrashFolder",
        "UntrashFolder",
        "DeleteFolder",
        "MoveFolder",
    ];

    /// <summary>
    /// Local watch directories keyed by their CI folder id. GetFoldersAsync replaces this on each
    /// run, and being in it is what makes a remote folder count as watched.
    /// </summary>
    private Dictionary<string, WatchDirectory> _relevantFolders = new();
    /// <summary>
    /// Local watch files keyed by CI asset id, replaced by GetAssetsAsync. Trash, untrash, rename
    /// and delete asset events resolve through it, as do the source sides of copies and moves.
    /// </summary>
    private Dictionary<string, WatchFile> _relevantAssets = new();
    /// <summary>
    /// Remote folder details keyed by folder id, added to by GetCiFoldersAsync and used to reach a
    /// folder's parent.
    /// </summary>
    private Dictionary<string, FolderContentItem> _relevantCiFolders = new();
    /// <summary>
    /// Remote asset details keyed by asset id, added to by GetCiAssetsAsync and used to find the
    /// folder each asset lives in.
    /// </summary>
    private Dictionary<string, CiAssetDto> _relevantCiAssets = new();

    public async Task Handle(CaptureCiApiEventsCommand request, CancellationToken cancellationToken)
    {
        // Despite the name, this holds the watch folder entities themselves, because they are
        // changed and saved at the end of Handle.
        var lockedSpaceIds = await dbContext.WatchFolders
            .Where(folder => folder.CreatedById == user.GetUserId())
            .Where(folder => folder.Direction == WatchFolderDirection.DownloadFromCi)
            .Where(folder => folder.Status == WatchFolderStatus.Enabled)
            .ToListAsync(cancellationToken);

        // With no enabled download watch folder for this user, nothing is fetched and no capture
        // time is updated.
        if (lockedSpaceIds.Count == 0)
        {
            return;
        }

        // The change tracker is cleared once the folders are loaded. The capture time updates are
        // saved later through a separate scoped context.
        dbContext.ClearChangeTracker();

        // Several watch folders can watch one space, so the earliest start among them is used and
        // none misses events; a folder never captured starts from its creation time. Example: in
        // space S, one folder last captured at 10:00 and one never captured but created at 09:00
        // give S a start of 09:00.
        var spaceIds = lockedSpaceIds
            .GroupBy(folder => folder.CiSpaceId)
            .Select(folders => (
                Id: folders.Key,
                since: folders.Min(folder => folder.LastEventCaptureTime ?? folder.CreatedOn)
            ))
            .ToDictionary(
                tuple => tuple.Id,
                tuple => tuple.since);
        
        List<CiApiEvent> events = [];
        // Taken before any request, so events that arrive while this run pages through results
        // fall after the stored time and are picked up next run.
        var lastCheckUtc = timeProvider.GetUtcNow().DateTime;
        
        foreach (var id in spaceIds.Keys)
        {
            // Spaces are queried one after another and their events joined into a single list.
            events.AddRange(await GetWorkspaceEventsAsync(id, spaceIds[id], cancellationToken));
        }
        
        // Limits the local directory and file lookups to this user's enabled download watch
        // folders.
        var watchFolderIds = lockedSpaceIds.Select(folder => folder.Id).ToHashSet();
        
        if (events.Count > 0)
        {
            // Asset details come first because GetCiFoldersAsync also loads the folders holding
            // those assets. The two local lookups then query by the remote ids gathered in these
            // first two calls.
            await GetCiAssetsAsync(events, cancellationToken);
            await GetCiFoldersAsync(events, cancellationToken);
            await GetFoldersAsync(events, watchFolderIds, cancellationToken);
            await GetAssetsAsync(events, watchFolderIds, cancellationToken);
            
            // The relevance filter needs all four dictionaries filled. The CreateAsset filter runs
            // after it on the smaller list.
            events = FilterNonRelevantEvents(events);   
            events = FilterLocalUploadEvents(events);
            
            // Writes go through a fresh scope with its own context and sender, separate from the
            // context used for the reads above.
            await using var persistenceScope = scopeFactory.CreateAsyncScope();
            var persistenceContext = persistenceScope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
            var persistenceSender = persistenceScope.ServiceProvider.GetRequiredService<ISender>();

            await SaveEventsAsync(events, persistenceContext, persistenceSender, cancellationToken);
        }
        
        // Runs even when no events were captured, so an idle space still moves its start time
        // forward.
        foreach (var folder in lockedSpaceIds)
        {
            folder.LastEventCaptureTime = lastCheckUtc;
        }
        
        await using var overviewPersistenceScope = scopeFactory.CreateAsyncScope();
        var overviewPersistenceContext = overviewPersistenceScope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        
        // The folders loaded at the start are handed to a fresh context, whose SaveChangesAsync
        // then writes the new capture times.
        overviewPersistenceContext.TrackEntities(lockedSpaceIds);

        await overviewPersistenceContext.SaveChangesAsync(cancellationToken);

        if (events.Count > 0)
        {
            logger.LogInformation("Captured {Count} Ci events", events.Count);
        }
    }

    /// <summary>
    /// Collects folder ids from non-delete events, plus the folders of assets already loaded, and
    /// fetches their details into _relevantCiFolders in batches of 50. Folders from delete events
    /// are left out here and matched locally by id in GetFoldersAsync.
    /// </summary>
    private async Task GetCiFoldersAsync(List<CiApiEvent> events, CancellationToken cancellationToken)
    {
        var ciFolderIds = events
            .Where(@event => @event.Type != "DeleteAsset" && @event.Type != "DeleteFolder")
            .SelectMany(@event => @event.Folders)
            .Select(folder => folder.Id)
            .ToHashSet();
        
        // Without these asset folders, GetFoldersAsync would not look up the local directories
        // that CreateAsset, CopyAsset and MoveAsset need, nor the ones IsEventRelevant checks for
        // assets.
        ciFolderIds = ciFolderIds.Concat(_relevantCiAssets.Values.Select(dto => dto.Folder.Id)).ToHashSet();

        const int take = 50;
        var skip = 0;

        // Batching example: 120 ids load as 50, 50 and 20, and the empty fourth slice ends the
        // loop. An empty id set sends no request at all.
        var ciFolderIdsToLoad = ciFolderIds.Skip(skip).Take(take).ToList();

        while (ciFolderIdsToLoad.Count > 0)
        {
            var bulkFolderDetails = await ciApiClient.GetBulkFolderDetails(new BulkFolderDetailsRequest
            {
                FolderIds = ciFolderIdsToLoad,
                Fields =
                [
                    "name",
                    "parentId",
                    "parentFolder",
                    "workspace"
                ]
            }, cancellationToken);

            foreach (var folder in bulkFolderDetails.Items)
            {
                // Assigning by index overwrites instead of adding, so an id returned twice does
                // not throw.
                _relevantCiFolders[folder.Id] = folder;
            }
            
            skip += take;

            ciFolderIdsToLoad = ciFolderIds.Skip(skip).Take(take).ToList();
        }
    }

    /// <summary>
    /// Same batching as GetCiFoldersAsync, over asset ids from every non-delete event, which
    /// includes both sides of copies and moves. The folder field loaded here feeds the folder
    /// lookups that follow.
    /// </summary>
    private async Task GetCiAssetsAsync(List<CiApiEvent> events, CancellationToken cancellationToken)
    {
        var ciAssetIds = events
            .Where(@event => @event.Type != "DeleteAsset" && @event.Type != "DeleteFolder")
            .SelectMany(@event => @event.Assets)
            .Select(asset => asset.Id)
            .ToHashSet();
        
        const int take = 50;
        var skip = 0;

        var ciAssetIdsToLoad = ciAssetIds.Skip(skip).Take(take).ToList();

        while (ciAssetIdsToLoad.Count > 0)
        {
            var bulkAssetDetails = await ciApiClient.GetBulkAssetDetails(new BulkAssetDetailsRequest
            {
                AssetIds = ciAssetIdsToLoad,
                Fields =
                [
                    "name",
                    "folderId",
                    "folder",
                    "workspace",
                    "workspaceId",
                    "size"
                ]
            }, cancellationToken);

            foreach (var asset in bulkAssetDetails.Items)
            {
                _relevantCiAssets[asset.Id] = asset;
            }
            
            skip += take;

            ciAssetIdsToLoad = ciAssetIds.Skip(skip).Take(take).ToList();
        }
    }

    /// <summary>
    /// Finds the local watch directories whose CI folder is a loaded folder, the parent of one, or
    /// a deleted folder, within this user's watch folders only.
    /// </summary>
    private async Task GetFoldersAsync(List<CiApiEvent> events, HashSet<long> watchFolderIds, CancellationToken cancellationToken)
    {
        var ciFolderIds = _relevantCiFolders.Select(ciFolder => ciFolder.Key).ToHashSet();
        // Parents are included so that a folder created or changed directly under a watched
        // directory can be matched through its parent.
        var parentCiFolderIds = _relevantCiFolders
            .Where(ciFolder => ciFolder.Value.ParentId != null)
            .Select(ciFolder => ciFolder.Value.ParentId!)
            .ToHashSet();
        
        // Deleted folders are no longer on the service, so they are looked up by their event ids.
        var deletedCiFolderIds = events.Where(@event => @event.Type == "DeleteFolder").SelectMany(@event => @event.Folders).Select(folder => folder.Id);
        ciFolderIds = ciFolderIds.Concat(parentCiFolderIds).Concat(deletedCiFolderIds).Distinct().ToHashSet();
        
        var folders = await dbContext.WatchDirectories
            .Where(folder => watchFolderIds.Contains(folder.WatchFolderId))
            .Where(folder => folder.CiFolderId != null && ciFolderIds.Contains(folder.CiFolderId))
            .ToListAsync(cancellationToken);
        
        // Several local directories can map to the same CI folder, for example across two of the
        // user's watch folders. DistinctBy keeps the first one, so ToDictionary does not throw on
        // a duplicate key.
        _relevantFolders = folders
            .DistinctBy(folder => folder.CiFolderId!)
            .ToDictionary(folder => folder.CiFolderId!, folder => folder);
    }

    /// <summary>
    /// Matches local watch files to the loaded remote assets and to deleted asset ids. The Include
    /// lets the mappers copy asset.WatchDirectory into each event, which the audit step later
    /// reads.
    /// </summary>
    private async Task GetAssetsAsync(List<CiApiEvent> events, HashSet<long> watchFolderIds, CancellationToken cancellationToken)
    {
        // Deleted assets are no longer on the service, so they are looked up by their event ids.
        var ciAssetIds = _relevantCiAssets.Select(ciAsset => ciAsset.Key)
            .Concat(events.Where(@event => @event.Type == "DeleteAsset").SelectMany(@event => @event.Assets).Select(asset => asset.Id))
            .ToHashSet();
        
        var assets = await dbContext.WatchFiles
            .Include(asset => asset.WatchDirectory)
            .Where(asset => watchFolderIds.Contains(asset.WatchDirectory.WatchFolderId))
            .Where(asset => asset.CiAssetId != null && ciAssetIds.Contains(asset.CiAssetId))
            .ToListAsync(cancellationToken);
        
        // As with directories, the first file found per CI asset id wins.
        _relevantAssets = assets
            .DistinctBy(asset => asset.CiAssetId!)
            .ToDictionary(asset => asset.CiAssetId!, asset => asset);
    }

    private List<CiApiEvent> FilterNonRelevantEvents(List<CiApiEvent> events) =>
        events.Where(IsEventRelevant).ToList();

    /// <summary>
    /// Drops CreateAsset events whose asset already exists as a watch file. This query is not
    /// limited to the user's watch folders, and only each event's first asset is checked. Example:
    /// if assets A and B were created and A is already stored, A's event is removed and B's is
    /// kept.
    /// </summary>
    private List<CiApiEvent> FilterLocalUploadEvents(List<CiApiEvent> events)
    {
        var createEvents = events.Where(@event => @event.Type == "CreateAsset").ToList();

        if (createEvents.Count == 0)
        {
            return events;
        }

        var assetIds = createEvents
            .SelectMany(@event => @event.Assets)
            .Select(asset => asset.Id)
            .ToHashSet();
        
        var existingAssets = dbContext.WatchFiles
            .Where(asset => asset.CiAssetId != null && assetIds.Contains(asset.CiAssetId))
            .Select(asset => asset.CiAssetId)
            .ToHashSet();

        return events.Where(@event => @event.Type != "CreateAsset" || !existingAssets.Contains(@event.Assets.First().Id)).ToList();
    }

    /// <summary>
    /// Keeps an event if any of its folders is a watched directory or sits directly under one. It
    /// also keeps it if any of its assets is a tracked watch file or lies in a watched directory.
    /// Only one parent level is checked, so a change two levels below a watched directory matches
    /// only when the folder between is itself tracked.
    /// </summary>
    private bool IsEventRelevant(CiApiEvent @event)
    {
        foreach (var folder in @event.Folders)
        {
            if (_relevantFolders.ContainsKey(folder.Id))
            {
                return true;
            }
            
            if (_relevantCiFolders.TryGetValue(folder.Id, out var ciFolder))
            {
                // ParentFolder.Id is the fallback when ParentId is absent; the bulk folder request
                // asks for both fields.
                var ciFolderParentId = ciFolder.ParentId ?? ciFolder.ParentFolder.Id;

                if (_relevantFolders.ContainsKey(ciFolderParentId))
                {
                    return true;
                }
            }
        }

        foreach (var asset in @event.Assets)
        {
            if (_relevantAssets.ContainsKey(asset.Id))
            {
                return true;
            }

            if (_relevantCiAssets.TryGetValue(asset.Id, out var ciAsset) && _relevantFolders.ContainsKey(ciAsset.Folder.Id))
            {
                return true;
            }
        }

        return false;
    }
    
    /// <summary>
    /// Maps the events, removes those already stored, bulk inserts the rest and records one audit
    /// entry per inserted event. It returns the inserted events.
    /// </summary>
    private async Task<List<CiEvent>> SaveEventsAsync(List<CiApiEvent> events, IApplicationDbContext writeContext, ISender writeSender, CancellationToken cancellationToken)
    {
        if (events.Count == 0)
        {
            return [];
        }
        
        // Nulls come from types without a mapper, from mappers that decline an event, or from
        // mapping exceptions. An event id that appears twice in this batch is stored once.
        var ciEvents = events
            .Select(MapEvent)
            .Where(@event => @event != null)
            .DistinctBy(@event => @event!.CiEventId)
            .Cast<CiEvent>()
            .ToList();
        
        var ciEventIds = ciEvents.Select(@event => @event.CiEventId).ToHashSet();

        var existingCiEvents = await writeContext.CiEvents
            .Where(@event => ciEventIds.Contains(@event.CiEventId))
            .Select(@event => @event.CiEventId)
            .ToListAsync(cancellationToken);
        
        // Events saved by an earlier run are dropped here. The five-second overlap in
        // GetWorkspaceEventsAsync makes such repeats expected.
        ciEvents = ciEvents.Where(@event => !existingCiEvents.Contains(@event.CiEventId)).ToList();

        await writeContext.BulkInsertEntitiesAsync(ciEvents, cancellationToken: cancellationToken);

        // Audit entries are sent only after the bulk insert. Every mapper sets WatchDirectory, so
        // the watch folder id is available; the resource path falls back to the directory path
        // when no watch file is attached.
        foreach (var ciEvent in ciEvents)
        {
            await writeSender.Send(new RecordAuditEntryCommand(
                Message: $"CI {ciEvent.Type} event captured.",
                WatchFolderId: ciEvent.WatchDirectory.WatchFolderId,
                Category: WatchAuditEventCategory.Discovery,
                ResourcePath: ciEvent.WatchFile?.Path ?? ciEvent.WatchDirectory.Path,
                CiId: ciEvent.CiEventId), cancellationToken);
        }

        return ciEvents;
    }

    /// <summary>
    /// Any exception from a mapper, such as a dictionary lookup for an id that was never loaded, is
    /// logged with the serialized event and turned into null. One bad event therefore does not stop
    /// the rest.
    /// </summary>
    private CiEvent? MapEvent(CiApiEvent apiEvent)
    {
        try
        {
            return apiEvent.Type switch
            {
                "CreateAsset" => MapCreateAssetEvent(apiEvent),
                "TrashAsset" => MapTrashAssetEvent(apiEvent),
                "UntrashAsset" => MapUntrashAssetEvent(apiEvent),
                
                "RenameAsset" => MapRenameAssetEvent(apiEvent),
                "RenameFolder" => MapRenameFolderEvent(apiEvent),
                
                "DeleteAsset" => MapDeleteAssetEvent(apiEvent),
                
                "CopyAsset" => MapCopyAssetEvent(apiEvent),
                "MoveAsset" => MapMoveAssetEvent(apiEvent),
                
                "CreateFolder" => MapCreateFolderEvent(apiEvent),
                "CopyFolder" => MapCopyFolderEvent(apiEvent),
                "TrashFolder" => MapTrashFolderEvent(apiEvent),
                "UntrashFolder" => MapUntrashFolderEvent(apiEvent),
                "DeleteFolder" => MapDeleteFolderEvent(apiEvent),
                "MoveFolder" => MapMoveFolderEvent(apiEvent),
                
                _ => null
            };
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to map event {Type} {Event}", apiEvent.Type, JsonConvert.SerializeObject(apiEvent));

            return null;
        }
    }

    /// <summary>
    /// Both the remote asset and the watch directory for its folder must be loaded; otherwise the
    /// indexer throws and MapEvent drops the event. Name and size come from the fetched remote
    /// details, since no local file exists yet.
    /// </summary>
    private CiEvent? MapCreateAssetEvent(CiApiEvent apiEvent)
    {
        var assetId = apiEvent.Assets.First().Id;
        var asset = _relevantCiAssets[assetId];
        var watchDirectory = _relevantFolders[asset.Folder.Id];

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "CreateAsset",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = watchDirectory.Id,
            WatchDirectory = watchDirectory,
            CiAssetId = asset.Id,
            CiAssetName = asset.Name,
            Size = asset.Size
        };
    }

    /// <summary>
    /// Returns null for assets that are not tracked watch files. Name and size come from the local
    /// record.
    /// </summary>
    private CiEvent? MapTrashAssetEvent(CiApiEvent apiEvent)
    {
        var assetId = apiEvent.Assets.First().Id;

        if (!_relevantAssets.TryGetValue(assetId, out var asset))
        {
            return null;
        }

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "TrashAsset",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = asset.WatchDirectoryId,
            WatchDirectory = asset.WatchDirectory,
            CiAssetId = asset.CiAssetId,
            CiAssetName = asset.Name,
            WatchFileId = asset.Id,
            Size = asset.Size
        };
    }
    
    /// <summary>
    /// Resolves only through tracked watch files and returns null for any other asset.
    /// </summary>
    private CiEvent? MapUntrashAssetEvent(CiApiEvent apiEvent)
    {
        var assetId = apiEvent.Assets.First().Id;

        if (!_relevantAssets.TryGetValue(assetId, out var asset))
        {
            return null;
        }

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "UntrashAsset",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = asset.WatchDirectoryId,
            WatchDirectory = asset.WatchDirectory,
            WatchFileId = asset.Id,
            Size = asset.Size
        };
    }

    /// <summary>
    /// The stored name is the new one from the event payload, while directory and size come from
    /// the local file. An untracked asset makes the indexer throw, which MapEvent turns into a
    /// dropped event.
    /// </summary>
    private CiEvent MapRenameAssetEvent(CiApiEvent apiEvent)
    {
        var assetId = apiEvent.Assets.First().Id;
        var asset = _relevantAssets[assetId];

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "RenameAsset",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = asset.WatchDirectoryId,
            WatchDirectory = asset.WatchDirectory,
            WatchFileId = asset.Id,
            CiAssetId = asset.CiAssetId,
            CiAssetName = apiEvent.Assets.First().Name,
            Size = asset.Size
        };
    }

    /// <summary>
    /// The renamed folder must itself be a watched directory. The new name is taken from the event
    /// payload.
    /// </summary>
    private CiEvent MapRenameFolderEvent(CiApiEvent apiEvent)
    {
        var folderId = apiEvent.Folders.First().Id;
        var folder = _relevantFolders[folderId];

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "RenameFolder",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = folder.Id,
            WatchDirectory = folder,
            CiFolderName = apiEvent.Folders.First().Name,
            Size = 0
        };
    }

    /// <summary>
    /// Deleted assets can be found here because GetAssetsAsync adds deleted ids to its local
    /// lookup. Every stored field comes from the local record.
    /// </summary>
    private CiEvent? MapDeleteAssetEvent(CiApiEvent apiEvent)
    {
        var assetId = apiEvent.Assets.First().Id;
        var asset = _relevantAssets[assetId];
        
        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "DeleteAsset",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = asset.WatchDirectoryId,
            WatchDirectory = asset.WatchDirectory,
            CiAssetId = asset.CiAssetId,
            CiAssetName = asset.Name,
            WatchFileId = asset.Id,
            Size = asset.Size
        };
    }

    /// <summary>
    /// The source is resolved from tracked watch files and the target from remote details. When the
    /// source or target helper finds nothing, the first or last asset in the event is used. Returns
    /// null if the source is untracked or the target's folder is not watched.
    /// </summary>
    private CiEvent? MapCopyAssetEvent(CiApiEvent apiEvent)
    {
        var sourceAssetId = apiEvent.GetSourceAsset()?.Id ?? apiEvent.Assets.First().Id;

        if (!_relevantAssets.TryGetValue(sourceAssetId, out var sourceAsset))
        {
            return null;
        }
        
        var targetAssetId = apiEvent.GetTargetAsset()?.Id ?? apiEvent.Assets.Last().Id;

        var targetAsset = _relevantCiAssets[targetAssetId];

        if (!_relevantFolders.TryGetValue(targetAsset.Folder.Id, out var watchDirectory))
        {
            return null;
        }

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "CopyAsset",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = sourceAsset.WatchDirectoryId,
            TargetWatchDirectoryId = watchDirectory.Id,
            WatchDirectory = sourceAsset.WatchDirectory,
            TargetWatchDirectory = watchDirectory,
            WatchFileId = sourceAsset.Id,
            Size = sourceAsset.Size
        };
    }

    /// <summary>
    /// Resolves source and target the same way as a copy, with the same null cases.
    /// </summary>
    private CiEvent? MapMoveAssetEvent(CiApiEvent apiEvent)
    {
        var sourceAssetId = apiEvent.GetSourceAsset()?.Id ?? apiEvent.Assets.First().Id;
        
        if (!_relevantAssets.TryGetValue(sourceAssetId, out var sourceAsset))
        {
            return null;
        }
        
        var targetAssetId = apiEvent.GetTargetAsset()?.Id ?? apiEvent.Assets.Last().Id;
        var targetAsset = _relevantCiAssets[targetAssetId];

        if (!_relevantFolders.TryGetValue(targetAsset.Folder.Id, out var watchDirectory))
        {
            return null;
        }

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "MoveAsset",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = sourceAsset.WatchDirectoryId,
            TargetWatchDirectoryId = watchDirectory.Id,
            WatchDirectory = sourceAsset.WatchDirectory,
            WatchFileId = sourceAsset.Id,
            Size = sourceAsset.Size
        };
    }

    /// <summary>
    /// The new folder's parent must be a watched directory, which becomes both the event's
    /// directory and its target. The new folder's id and name come from the remote details.
    /// </summary>
    private CiEvent? MapCreateFolderEvent(CiApiEvent apiEvent)
    {
        var folderId = apiEvent.Folders.First().Id;
        var folder = _relevantCiFolders[folderId];
        var parentFolderId = folder.ParentId ?? folder.ParentFolder.Id;

        if (!_relevantFolders.TryGetValue(parentFolderId, out var watchDirectory))
        {
            return null;
        }

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "CreateFolder",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            CiFolderId = folder.Id,
            CiFolderName = folder.Name,
            WatchDirectoryId = watchDirectory.Id,
            TargetWatchDirectoryId = watchDirectory.Id,
            WatchDirectory = watchDirectory,
            Size = 0
        };
    }

    /// <summary>
    /// Both target and source must be watched directories. If neither helper finds a folder, both
    /// fall back to the first folder, so source and target become the same directory.
    /// </summary>
    private CiEvent? MapCopyFolderEvent(CiApiEvent apiEvent)
    {
        var targetFolderId = (apiEvent.GetTargetFolder() ?? apiEvent.Folders.First()).Id;

        if (!_relevantFolders.TryGetValue(targetFolderId, out var watchDirectory))
        {
            return null;
        }

        var sourceFolderId = (apiEvent.GetSourceFolder() ?? apiEvent.Folders.First()).Id;

        if (!_relevantFolders.TryGetValue(sourceFolderId, out var sourceWatchDirectory))
        {
            return null;
        }

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "CopyFolder",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = sourceWatchDirectory.Id,
            TargetWatchDirectoryId = watchDirectory.Id,
            WatchDirectory = sourceWatchDirectory,
            TargetWatchDirectory = watchDirectory,
            Size = 0
        };
    }

    /// <summary>
    /// The trashed folder itself must be a watched directory; otherwise the indexer throws and
    /// MapEvent drops the event.
    /// </summary>
    private CiEvent MapTrashFolderEvent(CiApiEvent apiEvent)
    {
        var folderId = apiEvent.Folders.First().Id;

        var watchDirectory = _relevantFolders[folderId];

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "TrashFolder",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = watchDirectory.Id,
            WatchDirectory = watchDirectory,
            TargetWatchDirectoryId = watchDirectory.Id,
            TargetWatchDirectory = watchDirectory,
            Size = 0
        };
    }
    
    /// <summary>
    /// Same lookup as trashing: the folder must itself be a watched directory.
    /// </summary>
    private CiEvent MapUntrashFolderEvent(CiApiEvent apiEvent)
    {
        var folderId = apiEvent.Folders.First().Id;

        var watchDirectory = _relevantFolders[folderId];

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "UntrashFolder",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = watchDirectory.Id,
            WatchDirectory = watchDirectory,
            TargetWatchDirectoryId = watchDirectory.Id,
            Size = 0
        };
    }

    /// <summary>
    /// Can be resolved because GetFoldersAsync adds deleted folder ids to its local lookup. The
    /// directory doubles as the target.
    /// </summary>
    private CiEvent MapDeleteFolderEvent(CiApiEvent apiEvent)
    {
        var folderId = apiEvent.Folders.First().Id;

        var watchDirectory = _relevantFolders[folderId];

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "DeleteFolder",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = watchDirectory.Id,
            WatchDirectory = watchDirectory,
            TargetWatchDirectoryId = watchDirectory.Id,
            Size = 0
        };
    }

    /// <summary>
    /// The target is checked before the source, and either one missing from the watched directories
    /// yields null.
    /// </summary>
    private CiEvent? MapMoveFolderEvent(CiApiEvent apiEvent)
    {
        var targetFolderId = (apiEvent.GetTargetFolder() ?? apiEvent.Folders.First()).Id;

        if (!_relevantFolders.TryGetValue(targetFolderId, out var watchDirectory))
        {
            return null;
        }
        
        var sourceFolderId = (apiEvent.GetSourceFolder() ?? apiEvent.Folders.First()).Id;

        if (!_relevantFolders.TryGetValue(sourceFolderId, out var sourceWatchDirectory))
        {
            return null;
        }

        return new CiEvent
        {
            CiEventId = apiEvent.Id,
            Type = "MoveFolder",
            CreatedOn = apiEvent.CreatedOn,
            CreatedById = currentUser.User!.Id,
            WatchDirectoryId = sourceWatchDirectory.Id,
            WatchDirectory = sourceWatchDirectory,
            TargetWatchDirectoryId = watchDirectory.Id,
            Size = 0
        };
    }

    /// <summary>
    /// Pages through one space's events oldest first, 50 at a time, until the collected count
    /// reaches the total given in the first response.
    /// </summary>
    private async Task<List<CiApiEvent>> GetWorkspaceEventsAsync(string workspaceId, DateTime since, CancellationToken cancellationToken)
    {
        // The start moves five seconds earlier to overlap the previous run, and SaveEventsAsync
        // removes the repeats. Example: a stored time of 10:00:00 queries from 09:59:55.
        since = since.AddSeconds(-5);
        
        var events = new List<CiApiEvent>();
        
        const int limit = 50;
        var offset = 0;
        
        var response = await ciApiClient.SearchEventsAsync(new SearchEventsRequest
        {
            Limit = limit,
            Offset = offset,
            WorkspaceId = workspaceId,
            OrderDirection = "asc",
            Type = _eventTypesToCapture,
            Since = since
        }, cancellationToken);
        
        events.AddRange(response.Items);
        
        var totalCount = response.Count;

        // Example: a total of 120 leads to requests at offsets 0, 50 and 100.
        while (events.Count < totalCount)
        {
            offset += limit;
            
            response = await ciApiClient.SearchEventsAsync(new SearchEventsRequest
            {
                Limit = limit,
                Offset = offset,
                WorkspaceId = workspaceId,
                OrderDirection = "asc",
                Type = _eventTypesToCapture,
                Since = since
            }, cancellationToken);
            
            events.AddRange(response.Items);
        }

        // The type filter is applied again locally, ignoring case, on top of the filter sent in
        // each request.
        return events
            .Where(@event => 
                _eventTypesToCapture.Contains(@event.Type, StringComparer.OrdinalIgnoreCase))
            .ToList();
    }
}
