/*
 * Turns the current user's pending upload asset items into assets in the CI service, a bounded
 * number per run. Handle first reads a light projection of eligible items, asks each distinct
 * space whether upload sessions are on, and picks which items to take. It then loads the picked
 * items as tracked entities and fails those with blocked extensions. The rest go either through
 * upload sessions for direct S3 upload or through the plain asset create calls. Both paths record
 * their outcomes in one shared CreateAssetProcessingState. That state is saved in a single bulk
 * update before any event is published.
 */
using Application.Common.Interfaces;
using Application.Events.Assets;
using Application.Events.Transfers;
using Application.Services;
using Application.Users;
using CiApi;
using CiApi.Models;
using CiApi.Models.UploadSessions;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CiApiException = CiApi.CiApiException;

namespace Application.Uploads.Commands;

public class CreateCiAssetsCommandHandler : IRequestHandler<CreateCiAssetsCommand>
{
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, so ".EXE" and ".exe" are both blocked.
    /// </summary>
    private static readonly HashSet<string> UnsupportedUploadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bat",
        ".cmd",
        ".com",
        ".exe",
        ".htm",
        ".html",
        ".js",
        ".jsp",
        ".msi",
        ".php",
        ".py",
        ".rb",
        ".swf",
        ".vbs",
    };

    /// <summary>
    /// Characters the CI service does not accept in asset names. NormalizeCiAssetName trims them
    /// from the ends and replaces inner ones with '_'.
    /// </summary>
    private static readonly char[] CiUnsupportedFileNameChars = ['"', '<', '>', '|', ':', '*', '?', '\\'];

    /// <summary>
    /// Every character listed here is stripped from asset names by RemoveBidirectionalChars during
    /// normalization.
    /// </summary>
    private static readonly char[] BidirectionalChars =
    [
        '\u200E',
        '\u200F',
        '\u061C',
        '\u202A',
        '\u202D',
        '\u202B',
        '\u202E',
        '\u202C',
        '\u2066',
        '\u2067',
        '\u2068',
        '\u2069'
    ];

    private readonly IApplicationDbContext _context;
    private readonly ICiApiClient _ciApi;
    private readonly IAwsCredentialCache _awsCredentialCache;
    private readonly ICurrentUser _user;
    private readonly IPublisher _publisher;
    private readonly ILogger<CreateCiAssetsCommandHandler> _logger;
    
    /// <summary>
    /// The plain create path sends at most this many assets per call. For example, 120 items become
    /// calls of 50, 50 and 20.
    /// </summary>
    private const int LegacyBatchSize = 50;
    /// <summary>
    /// Upload-session requests carry at most this many assets. For example, 1200 items in one batch
    /// become chunks of 500, 500 and 200.
    /// </summary>
    private const int UploadSessionBatchSize = 500;
    /// <summary>
    /// Caps how many items one run selects. The first query reads twice this many, because the
    /// plain path skips later items whose name repeats.
    /// </summary>
    private const int TotalSize = 1000;
    /// <summary>
    /// Extra field requested with each space lookup so that its SpaceFlags come back filled in.
    /// </summary>
    private const string SpaceExtraFields = "userFlags";
    private const string MissingUploadSessionResponseCode = "UploadSessionMissingResponse";
    private const string InvalidFileTypeCode = "InvalidFileType";

    public CreateCiAssetsCommandHandler(
        IApplicationDbContext context,
        ICiApiClient ciApi,
        IAwsCredentialCache awsCredentialCache,
        ICurrentUser user,
        IPublisher publisher,
        ILogger<CreateCiAssetsCommandHandler> logger)
    {
        _context = context;
        _ciApi = ciApi;
        _awsCredentialCache = awsCredentialCache;
        _user = user;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task Handle(CreateCiAssetsCommand request, CancellationToken cancellationToken)
    {
        // Untracked projection of eligible items, oldest first. An item whose parent folder is not
        // yet Ready with a CI id waits for a later run, so every picked item has a parent folder
        // that already exists in CI.
        var candidateItems = await _context.BatchItems
            .AsNoTracking()
            .Where(item => item.CreatedById == _user.GetUserId())
            .Where(item => item.Batch.TransferStatus == BatchTransferStatus.InProgress)
            .Where(item => item.Type == BatchItemType.Asset)
            .Where(item => item.PrepareStatus == PrepareStatus.Pending)
            .Where(item => item.Parent == null ||
                           (item.Parent.PrepareStatus == PrepareStatus.Ready && item.Parent.CiId != null))
            .Where(item => item.Direction == TransferDirection.Upload)
            .OrderBy(item => item.CreatedOn)
            .Select(item => new CreateCiAssetCandidate(
                item.Id,
                item.Name,
                item.CreatedOn,
                item.BatchId,
                item.CiSpaceId!,
                item.Batch.IsCatalog,
                item.Batch.DestinationCiFolderId))
            .Take(TotalSize * 2)
            .ToListAsync(cancellationToken);

        if (candidateItems.Count == 0)
        {
            return;
        }

        // This filtered list is used only to pick the spaces to look up. SelectCandidateIds still
        // receives all candidates, so blocked files are selected and failed too.
        var supportedCandidateItems = candidateItems
            .Where(item => !IsUnsupportedUploadFileName(item.Name))
            .ToList();

        var uploadSessionEnabledBySpace = await GetUploadSessionEnabledBySpaceAsync(supportedCandidateItems, cancellationToken);
        var selectedCandidateIds = SelectCandidateIds(candidateItems, uploadSessionEnabledBySpace);
        if (selectedCandidateIds.Count == 0)
        {
            return;
        }

        // The second query does not keep the selection order. This map restores it, with each id
        // pointing to its position in the list.
        var selectedOrder = selectedCandidateIds
            .Select((id, index) => new { id, index })
            .ToDictionary(x => x.id, x => x.index);

        // Tracked load of the same ids, with Batch and Parent included. ShouldUseUploadSession
        // reads Batch and ResolveParentFolderId reads Parent.
        var items = await _context.BatchItems
            .Include(item => item.Batch)
            .Include(item => item.Parent)
            .Where(item => selectedCandidateIds.Contains(item.Id))
            .ToListAsync(cancellationToken);

        items = items
            .OrderBy(item => selectedOrder[item.Id])
            .ToList();

        var state = new CreateAssetProcessingState();
        // The extension check runs again on the loaded entities, and only these tracked items are
        // saved.
        var unsupportedItemIds = items
            .Where(item => IsUnsupportedUploadFileName(item.Name))
            .Select(item => item.Id)
            .ToHashSet();

        if (unsupportedItemIds.Count > 0)
        {
            _logger.LogInformation(
                "Failing {Count} assets with unsupported file types before creating CI assets.",
                unsupportedItemIds.Count);

            FailUnsupportedUploadItems(
                items.Where(item => unsupportedItemIds.Contains(item.Id)).ToList(),
                state);
        }

        var supportedItems = items.Where(item => !unsupportedItemIds.Contains(item.Id)).ToList();
        // Both lists use the same per-space flags as selection, so each item goes to the path it
        // was selected for.
        var uploadSessionItems = supportedItems.Where(item => ShouldUseUploadSession(item, uploadSessionEnabledBySpace)).ToList();
        var legacyItems = supportedItems.Where(item => !ShouldUseUploadSession(item, uploadSessionEnabledBySpace)).ToList();

        if (uploadSessionItems.Count > 0)
        {
            _logger.LogInformation("Creating {Count} assets for direct S3 upload.", uploadSessionItems.Count);
            await ProcessUploadSessionAssetsAsync(uploadSessionItems, state, cancellationToken);
        }

        if (legacyItems.Count > 0)
        {
            _logger.LogInformation("Creating {Count} assets for CI upload.", legacyItems.Count);
            await ProcessLegacyAssetsAsync(legacyItems, state, cancellationToken);
        }

        // Items left out of ProcessedItems are not written and keep their stored state, such as
        // plain-path items skipped for a repeated name.
        if (state.ProcessedItems.Count > 0)
        {
            // Only the listed columns are written, and every processed item is saved in one round
            // trip.
            await _context.BulkUpdateEntitiesAsync(
                state.ProcessedItems.Values.ToList(),
                new EFCore.BulkExtensions.BulkConfig
                {
                    PropertiesToInclude =
                    [
                        nameof(BatchItem.PrepareStatus),
                        nameof(BatchItem.CiId),
                        nameof(BatchItem.UseDirectS3Upload),
                        nameof(BatchItem.UploadPackageId),
                        nameof(BatchItem.S3Key),
                        nameof(BatchItem.S3UploadId),
                        nameof(BatchItem.S3MultipartCompleted),
                        nameof(BatchItem.TransferStatus),
                        nameof(BatchItem.VerificationStatus),
                        nameof(BatchItem.FailedOn),
                        nameof(BatchItem.ErrorCode),
                        nameof(BatchItem.ErrorMessage),
                        nameof(BatchItem.FailureReasonCode),
                        nameof(BatchItem.CanRetry),
                        nameof(BatchItem.PausedOn)
                    ]
                },
                cancellationToken: cancellationToken);

            // Storage events are published only after the paused items have been saved.
            foreach (var item in state.InsufficientStorageItems)
            {
                await HandleInsufficientStorageErrorAsync(item, cancellationToken);
            }

            // One event carries all created assets of the run, grouped by the CI id of their
            // parent folder.
            if (state.CreatedAssetsByParentCiId.Count > 0)
            {
                await _publisher.Publish(new CiAssetsCreated
                {
                    AssetsByParentCiId = state.CreatedAssetsByParentCiId,
                }, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Outcomes shared by the unsupported, upload-session and plain paths within one Handle call.
    /// </summary>
    private sealed class CreateAssetProcessingState
    {
        /// <summary>
        /// Keyed by item id, so an item marked more than once is saved once, with its last state.
        /// </summary>
        public Dictionary<long, BatchItem> ProcessedItems { get; } = new();
        public List<BatchItem> InsufficientStorageItems { get; } = [];
        public Dictionary<string, List<CiAssetCreatedEventInfo>> CreatedAssetsByParentCiId { get; } = new(StringComparer.Ordinal);

        public void MarkProcessed(BatchItem item)
        {
            ProcessedItems[item.Id] = item;
        }

        /// <summary>
        /// Items with no parent folder id or no CI id are left out of the created-assets event.
        /// </summary>
        public void AddCreatedAsset(BatchItem item, string? parentCiFolderId)
        {
            if (string.IsNullOrWhiteSpace(parentCiFolderId) || string.IsNullOrWhiteSpace(item.CiId))
            {
                return;
            }

            if (!CreatedAssetsByParentCiId.TryGetValue(parentCiFolderId, out var assets))
            {
                assets = [];
                CreatedAssetsByParentCiId[parentCiFolderId] = assets;
            }

            assets.Add(new CiAssetCreatedEventInfo { Id = item.CiId });
        }
    }

    /// <summary>
    /// Makes one lookup per distinct pair of space id and catalog flag, one after another. A failed
    /// lookup counts as disabled, but cancellation still propagates. Candidates with a blank space
    /// id get no entry, and ShouldUseUploadSession treats a missing entry as disabled.
    /// </summary>
    private async Task<Dictionary<SpaceKey, bool>> GetUploadSessionEnabledBySpaceAsync(
        List<CreateCiAssetCandidate> candidateItems,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<SpaceKey, bool>();
        var spaceKeys = candidateItems
            .Where(item => !string.IsNullOrWhiteSpace(item.CiSpaceId))
            .Select(item => new SpaceKey(item.CiSpaceId, item.IsCatalog))
            .Distinct()
            .ToList();

        foreach (var spaceKey in spaceKeys)
        {
            try
            {
                var space = await _ciApi.GetSpaceAsync(spaceKey.SpaceId, spaceKey.IsCatalog, cancellationToken, SpaceExtraFields);
                result[spaceKey] = space?.SpaceFlags?.IsUploadSessionEnabled ?? false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to resolve upload-session flag for space {SpaceId}. Falling back to legacy asset creation.", spaceKey.SpaceId);
                result[spaceKey] = false;
            }
        }

        return result;
    }

    /// <summary>
    /// Walks the candidates oldest first and stops once TotalSize ids are picked. Blocked files and
    /// upload-session items are always taken. Plain-path items are taken only the first time their
    /// exact name appears. For example, two plain "a.jpg" items select only the older one, while
    /// two upload-session "a.jpg" items are both selected.
    /// </summary>
    private static List<long> SelectCandidateIds(
        List<CreateCiAssetCandidate> candidateItems,
        Dictionary<SpaceKey, bool> uploadSessionEnabledBySpace)
    {
        var selectedCandidateIds = new List<long>();
        // Uses the default comparer, which is case-sensitive, on the raw name.
        // ProcessLegacyAssetsAsync then dedupes again on the normalized name.
        var legacyNames = new HashSet<string>();

        foreach (var candidate in candidateItems.OrderBy(item => item.CreatedOn))
        {
            if (IsUnsupportedUploadFileName(candidate.Name))
            {
                selectedCandidateIds.Add(candidate.Id);
            }
            else if (ShouldUseUploadSession(candidate, uploadSessionEnabledBySpace))
            {
                selectedCandidateIds.Add(candidate.Id);
            }
            else if (legacyNames.Add(candidate.Name))
            {
                selectedCandidateIds.Add(candidate.Id);
            }

            if (selectedCandidateIds.Count >= TotalSize)
            {
                break;
            }
        }

        return selectedCandidateIds;
    }

    /// <summary>
    /// Same rule as the BatchItem overload below, applied to the projection. The two must agree, or
    /// items would be selected for one path and routed to the other.
    /// </summary>
    private static bool ShouldUseUploadSession(
        CreateCiAssetCandidate candidate,
        Dictionary<SpaceKey, bool> uploadSessionEnabledBySpace)
    {
        if (string.IsNullOrWhiteSpace(candidate.CiSpaceId))
        {
            return false;
        }

        // A catalog batch needs a destination folder, because it becomes the session's root
        // folder.
        if (candidate.IsCatalog && string.IsNullOrWhiteSpace(candidate.DestinationCiFolderId))
        {
            return false;
        }

        return uploadSessionEnabledBySpace.TryGetValue(new SpaceKey(candidate.CiSpaceId, candidate.IsCatalog), out var enabled) && enabled;
    }

    /// <summary>
    /// Entity version of the rule above. It reads the catalog flag and destination folder from the
    /// included Batch.
    /// </summary>
    private static bool ShouldUseUploadSession(
        BatchItem item,
        Dictionary<SpaceKey, bool> uploadSessionEnabledBySpace)
    {
        if (string.IsNullOrWhiteSpace(item.CiSpaceId))
        {
            return false;
        }

        if (item.Batch.IsCatalog && string.IsNullOrWhiteSpace(item.Batch.DestinationCiFolderId))
        {
            return false;
        }

        return uploadSessionEnabledBySpace.TryGetValue(new SpaceKey(item.CiSpaceId, item.Batch.IsCatalog), out var enabled)
               && enabled;
    }

    /// <summary>
    /// Catalog and non-catalog lookups of the same space id are kept as separate keys.
    /// </summary>
    private readonly record struct SpaceKey(string SpaceId, bool IsCatalog);

    private sealed record CreateCiAssetCandidate(
        long Id,
        string Name,
        DateTime CreatedOn,
        long BatchId,
        string CiSpaceId,
        bool IsCatalog,
        string? DestinationCiFolderId);

    /// <summary>
    /// Sends one session request per chunk of a batch, oldest items first. A catalog batch without
    /// a destination folder, or a chunk whose request throws anything except cancellation, goes
    /// through the plain create path instead. In that case its items are still processed in this
    /// run.
    /// </summary>
    private async Task ProcessUploadSessionAssetsAsync(
        List<BatchItem> items,
        CreateAssetProcessingState state,
        CancellationToken cancellationToken)
    {
        foreach (var batchGroup in items.GroupBy(item => item.BatchId))
        {
            var batch = batchGroup.First().Batch;
            var orderedItems = batchGroup.OrderBy(item => item.CreatedOn).ToList();

            if (batch.IsCatalog && string.IsNullOrWhiteSpace(batch.DestinationCiFolderId))
            {
                _logger.LogWarning(
                    "Catalog batch {BatchId} has no destination CI folder. Falling back to legacy asset creation.",
                    batch.Id);

                await ProcessLegacyAssetsAsync(orderedItems, state, cancellationToken);
                continue;
            }

            foreach (var chunk in orderedItems.Chunk(UploadSessionBatchSize))
            {
                var chunkItems = chunk.ToList();

                try
                {
                    // Each asset's correlation id is the item id as a string.
                    // ApplyUploadSessionResponse matches results back to items by that id.
                    var response = await _ciApi.CreateUploadSessionAsync(
                        new CreateUploadSessionRequest
                        {
                            SpaceId = batch.CiSpaceId!,
                            RootFolderId = batch.IsCatalog ? batch.DestinationCiFolderId : null,
                            Assets = chunkItems.Select(item => new UploadSessionAssetItem
                            {
                                CorrelationId = item.Id.ToString(),
                                Name = item.Name,
                                Size = item.Size,
                                FolderId = ResolveParentFolderId(item)
                            }).ToList()
                        },
                        cancellationToken);

                    ApplyUploadSessionResponse(chunkItems, response, state);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to create upload session for batch {BatchId}. Falling back to legacy asset creation for {Count} items.",
                        batch.Id,
                        chunkItems.Count);

                    await ProcessLegacyAssetsAsync(chunkItems, state, cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Sets PrepareStatus to Ready and marks every item of the chunk processed, whatever its
    /// outcome. The outcome is chosen in this order: created asset, then insufficient-space error
    /// (paused), then any other error (failed), then absent from the response (failed with
    /// MissingUploadSessionResponseCode).
    /// </summary>
    private void ApplyUploadSessionResponse(
        List<BatchItem> items,
        CreateUploadSessionResponse response,
        CreateAssetProcessingState state)
    {
        // If the service repeats a correlation id, only its first entry is used.
        var createdItems = response.Items
            .Where(item => !string.IsNullOrWhiteSpace(item.CorrelationId))
            .GroupBy(item => item.CorrelationId!)
            .ToDictionary(group => group.Key, group => group.First());

        var errorItems = response.Errors
            .Where(error => !string.IsNullOrWhiteSpace(error.CorrelationId))
            .GroupBy(error => error.CorrelationId!)
            .ToDictionary(group => group.Key, group => group.First());

        // Credentials are cached under the package id only when at least one asset was created.
        // Without a created asset, no item refers to that package.
        if (createdItems.Count > 0)
        {
            _awsCredentialCache.Set(response.UploadPackageId, response.Credentials);
        }

        foreach (var item in items)
        {
            var correlationId = item.Id.ToString();
            item.PrepareStatus = PrepareStatus.Ready;
            state.MarkProcessed(item);

            if (createdItems.TryGetValue(correlationId, out var createdItem))
            {
                // The item now carries what it needs for a direct S3 upload: the asset id, the
                // package id and the S3 key. Its multipart state starts cleared.
                item.CiId = createdItem.Id;
                item.UploadPackageId = response.UploadPackageId;
                item.S3Key = createdItem.S3Key;
                item.S3UploadId = null;
                item.S3MultipartCompleted = false;
                item.UseDirectS3Upload = true;
                state.AddCreatedAsset(item, ResolveParentFolderId(item));
                continue;
            }

            if (errorItems.TryGetValue(correlationId, out var error) && error.IsInsufficientSpaceAvailableError())
            {
                // The S3 fields are cleared on every non-created branch, so a retried item keeps
                // no leftover session data.
                ResetDirectS3Fields(item);
                item.Pause();
                state.InsufficientStorageItems.Add(item);
                continue;
            }

            if (errorItems.TryGetValue(correlationId, out var legacyError))
            {
                ResetDirectS3Fields(item);
                item.Fail(legacyError.Code, legacyError.Message);
                continue;
            }

            ResetDirectS3Fields(item);
            item.Fail(MissingUploadSessionResponseCode, "Upload session response did not include this asset.");
        }
    }

    /// <summary>
    /// Dedupes by normalized name, keeping the oldest item of each name, because the response is
    /// matched back by name. Later items with the same name are not marked processed, so they are
    /// not saved. All calls of up to LegacyBatchSize items are sent at once.
    /// </summary>
    private async Task ProcessLegacyAssetsAsync(
        List<BatchItem> items,
        CreateAssetProcessingState state,
        CancellationToken cancellationToken)
    {
        var createItems = items
            .OrderBy(item => item.CreatedOn)
            .GroupBy(item => NormalizeCiAssetName(item.Name))
            .Select(group =>
            {
                var item = group.First();
                return new LegacyAssetCreateItem(item, ToCreateAssetItemDto(item));
            })
            .ToList();

        if (createItems.Count == 0)
        {
            return;
        }

        // The index divided by LegacyBatchSize gives the group number. Indices 0 to 49 form group
        // 0 and indices 50 to 99 form group 1.
        var batches = createItems
            .Select((item, index) => new { item, index })
            .GroupBy(x => x.index / LegacyBatchSize)
            .Select(group => group.Select(x => x.item).ToList())
            .ToList();

        // Task.WhenAll returns results in the order of its input tasks, so responses[i] belongs to
        // batches[i].
        var responses = await Task.WhenAll(batches.Select(batch =>
            CreateAssetsAsync(batch.Select(item => item.Dto).ToList(), cancellationToken)));

        for (var i = 0; i < batches.Count; i++)
        {
            ApplyLegacyCreateAssetResponse(batches[i], responses[i], state);
        }
    }

    /// <summary>
    /// Matches the response to items by normalized name on both sides, since the response has no
    /// item ids. Only a created match sets PrepareStatus to Ready in this method. A null response
    /// leaves both maps empty, so every item fails with "UnexpectedResponse".
    /// </summary>
    private void ApplyLegacyCreateAssetResponse(
        List<LegacyAssetCreateItem> createItems,
        CreateAssetResponse? response,
        CreateAssetProcessingState state)
    {
        var createdItems = (response?.Items ?? [])
            .Where(item => !string.IsNullOrWhiteSpace(item.Name))
            .GroupBy(item => NormalizeCiAssetName(item.Name))
            .ToDictionary(group => group.Key, group => group.First());

        var errorItems = (response?.Errors ?? [])
            .Where(error => !string.IsNullOrWhiteSpace(error.Name))
            .GroupBy(error => NormalizeCiAssetName(error.Name!))
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var createItem in createItems)
        {
            var item = createItem.BatchItem;
            var name = NormalizeCiAssetName(createItem.Dto.Name);
            // Clears any upload-session fields, including for items that arrived here after a
            // failed session request.
            ResetDirectS3Fields(item);
            state.MarkProcessed(item);

            if (createdItems.TryGetValue(name, out var createdItem))
            {
                item.PrepareStatus = PrepareStatus.Ready;
                item.CiId = createdItem.Id;
                state.AddCreatedAsset(item, ResolveParentFolderId(item));
                continue;
            }

            if (errorItems.TryGetValue(name, out var error) && error.IsInsufficientSpaceAvailableError())
            {
                item.Pause();
                state.InsufficientStorageItems.Add(item);
                continue;
            }

            if (errorItems.TryGetValue(name, out var legacyError))
            {
                item.Fail(legacyError.Code, legacyError.Message);
                continue;
            }

            _logger.LogWarning(
                "Create asset response did not include an item or error for batch item: {batchItemId} - {assetName}",
                item.Id,
                name);

            item.Fail("UnexpectedResponse", "Create asset response did not include this asset.");
        }
    }

    /// <summary>
    /// Only a CiApiException triggers the one-by-one retry. Any other exception propagates and
    /// faults the whole Task.WhenAll in ProcessLegacyAssetsAsync. The retry builds a response in
    /// the same shape as the bulk call, with each failure recorded under the asset's name, so
    /// ApplyLegacyCreateAssetResponse handles both cases alike.
    /// </summary>
    private async Task<CreateAssetResponse?> CreateAssetsAsync(List<CreateAssetItemDto> items, CancellationToken cancellationToken)
    {
        try
        {
            return await _ciApi.CreateAssetsAsync(items.ToCreateAssetItems(), cancellationToken);
        }
        catch (CiApiException ex)
        {
            _logger.LogWarning(ex, "Failed to create assets in bulk via CiApi: {Message} Falling back to creating assets one by one.", ex.Message);

            var createdItems = new List<CreateAssetResponseItem>();
            var errorItems = new List<CiErrorItem>();

            // Assets are retried in sequence, and a failure on one does not stop the rest.
            foreach (var item in items)
            {
                try
                {
                    var createdItem = await _ciApi.CreateAssetAsync(item.ToCreateAssetItem(), cancellationToken);
                    createdItems.Add(createdItem);
                }
                catch (CiApiException individualEx)
                {
                    _logger.LogError(individualEx, "Failed to create asset '{AssetName}' via CiApi: {Message}", item.Name, individualEx.Message);
                    errorItems.Add(new CiErrorItem
                    {
                        Name = item.Name,
                        Code = individualEx.Code,
                        Message = individualEx.Message
                    });
                }
            }

            return new CreateAssetResponse
            {
                Items = createdItems,
                Errors = errorItems,
                Count = createdItems.Count
            };
        }
    }

    /// <summary>
    /// Publishes one event per paused item. It is called only after the bulk save.
    /// </summary>
    private async Task HandleInsufficientStorageErrorAsync(BatchItem item, CancellationToken cancellationToken)
    {
        await _publisher.Publish(new TransferInsufficientStorage
        {
            BatchId = item.BatchId,
            BatchItemId = item.Id,
            Name = item.Name,
            Direction = item.Direction,
            Size = item.Size
        }, cancellationToken);
    }

    /// <summary>
    /// Builds the plain create request item. Its folder comes from ResolveParentFolderId, and the
    /// catalog flag comes from the included Batch.
    /// </summary>
    private static CreateAssetItemDto ToCreateAssetItemDto(BatchItem item)
    {
        return new CreateAssetItemDto
        {
            BatchItemId = item.Id,
            Name = item.Name,
            FolderId = ResolveParentFolderId(item),
            SpaceId = item.CiSpaceId!,
            IsCatalog = item.Batch.IsCatalog,
            Size = item.Size,
        };
    }

    /// <summary>
    /// Keeps the entity and its request item together, so a response matched by name can update the
    /// right entity.
    /// </summary>
    private sealed record LegacyAssetCreateItem(BatchItem BatchItem, CreateAssetItemDto Dto);

    /// <summary>
    /// The included parent's CI id takes priority over the stored ParentCiFolderId. The result is
    /// null when neither is set, and AddCreatedAsset then leaves the item out of the created-assets
    /// event.
    /// </summary>
    private static string? ResolveParentFolderId(BatchItem item)
    {
        return item.Parent?.CiId ?? item.ParentCiFolderId;
    }

    private static void ResetDirectS3Fields(BatchItem item)
    {
        item.UseDirectS3Upload = false;
        item.UploadPackageId = null;
        item.S3Key = null;
        item.S3UploadId = null;
        item.S3MultipartCompleted = false;
    }

    /// <summary>
    /// Sets PrepareStatus to Ready before failing with InvalidFileTypeCode and no message. The item
    /// is then saved with the other processed items.
    /// </summary>
    private static void FailUnsupportedUploadItems(List<BatchItem> items, CreateAssetProcessingState state)
    {
        foreach (var item in items)
        {
            ResetDirectS3Fields(item);
            item.PrepareStatus = PrepareStatus.Ready;
            item.Fail(InvalidFileTypeCode, null);
            state.MarkProcessed(item);
        }
    }

    private static bool IsUnsupportedUploadFileName(string name)
    {
        // TrimEnd lets trailing spaces not hide the extension. "setup.EXE " gives ".EXE", which
        // matches. A name with no extension, such as "README", is allowed.
        var extension = Path.GetExtension(name.TrimEnd());
        return !string.IsNullOrWhiteSpace(extension) && UnsupportedUploadExtensions.Contains(extension);
    }

    private static string NormalizeCiAssetName(string name)
    {
        // Trim only removes blocked characters up to the first other character, and TrimEnd then
        // drops trailing whitespace. ":a?b.txt " becomes "a?b.txt" after trimming, then "a_b.txt"
        // after replacement.
        var normalizedName = name.Trim(CiUnsupportedFileNameChars).TrimEnd();
        normalizedName = CiUnsupportedFileNameChars.Aggregate(normalizedName, (current, c) => current.Replace(c, '_'));
        return RemoveBidirectionalChars(normalizedName);
    }

    private static string RemoveBidirectionalChars(string name)
    {
        // Each listed character is removed wherever it appears, not only at the ends.
        return BidirectionalChars.Aggregate(name, (current, c) => current.Replace(c.ToString(), string.Empty));
    }
}
