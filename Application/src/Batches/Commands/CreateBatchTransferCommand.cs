/*
 * Holds the request and item shapes for starting a transfer batch, their FluentValidation rules,
 * and the handler that turns a request into one BatchTransfer with a BatchItem per asset and per
 * folder. For uploads, the handler first resolves the batch's server path through MediatR, because
 * every item's server path is derived from it. It then builds asset items, then folder items,
 * giving each a local path that is unique within the handler. It sums asset sizes into the batch
 * size and saves the batch and its items in one SaveChangesAsync before registering the batch with
 * the tracker.
 */
using Ardalis.GuardClauses;
using Domain.Entities;
using Domain.Enums;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Application.Common.Interfaces;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using Application.Helpers;
using Application.Services;
using Application.Users;

namespace Application.Batches.Commands;

/// <summary>
/// One entry a client asks to transfer. Type decides whether the handler builds an asset item or a
/// folder item from it.
/// </summary>
public class BatchItemDto
{
    // (Backend) [Required] For all Assets and Folders
    public string? Id { get; set; }
    public required string ParentFolderId { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// When not blank, this path is used unchanged as the item's local path. Otherwise the handler
    /// builds one from DestinationFolder and a sanitised Name.
    /// </summary>
    public required string Path { get; set; }
    public required BatchItemType Type { get; set; }
    public required TransferDirection Direction { get; set; }


    // (Backend) [Required for batches with Type = Asset] For all Assets
    public required long Size { get; set; }

    // (Backend) [Nullable] For all Assets
    public string? CiMd5Checksum { get; set; }

    /// <summary>
    /// Optional watch workspace id carried over from a local watch folder.
    /// </summary>
    public long? WatchFolderId { get; set; }
    /// <summary>
    /// Optional watch directory id when the staged file resolves under a watched subfolder.
    /// </summary>
    public long? WatchDirectoryId { get; set; }
    /// <summary>
    /// Optional watch file id when the staged file belongs to a tracked watched file.
    /// </summary>
    public long? WatchFileId { get; set; }

    public class BatchItemDtoValidator : AbstractValidator<BatchItemDto>
    {
        public BatchItemDtoValidator()
        {
            // Id is required if Direction = Download
            When(dto => dto.Direction == TransferDirection.Download, () =>
            {
                // Downloads fetch an existing remote item, so they need its Id. Uploads may leave
                // it empty.
                RuleFor(x => x.Id).NotEmpty();
            });

            RuleFor(x => x.ParentFolderId).NotEmpty();
            RuleFor(x => x.Name).NotEmpty();


            // If Type == Asset - Size is required
            When(dto => dto.Type == BatchItemType.Asset, () =>
            {
                // This only rejects negative sizes. Zero-byte assets pass, and folder sizes are
                // not checked.
                RuleFor(x => x.Size).GreaterThanOrEqualTo(0);
            });

            // IsInEnum rejects numeric values that are not defined members of BatchItemType.
            RuleFor(x => x.Type).IsInEnum();

            // Name is required if Direction = Upload
            When(dto => dto.Direction == TransferDirection.Upload, () =>
            {
                RuleFor(x => x.Name).NotEmpty();
            });
        }
    }

}

/// <summary>
/// Input for CreateBatchTransferCommandHandler. Direction here applies to the whole batch and is
/// copied onto every item, while each item's own Direction is used only by the item validator.
/// </summary>
public class CreateBatchTransferCommand : IRequest
{
    // (Backend) [Required]
    public required string CiSpaceId { get; set; }
    public required bool IsCatalog { get; set; }
    public List<BatchItemDto> Items { get; set; } = [];
    /// <summary>
    /// Its root becomes the batch's ClientDriveName, and items with no Path are placed under it.
    /// </summary>
    public string? DestinationFolder { get; set; }
    /// <summary>
    /// Stored on the batch and used to resolve the server path only for uploads. For downloads the
    /// batch keeps null.
    /// </summary>
    public string? DestinationCiFolderId { get; set; }
    public required TransferDirection Direction { get; set; }
    public required bool OverrideExistingFiles { get; set; }
    public long? WatchFolderId { get; set; }
    public long? WatchDirectoryId { get; set; }
    /// <summary>
    /// This and the next id are trimmed before storing, and blank values are stored as null.
    /// </summary>
    public string? IntegrationInvocationRequestId { get; set; }
    public string? IntegrationInvocationClientRequestId { get; set; }

    public class CreateBatchTransferCommandValidator : AbstractValidator<CreateBatchTransferCommand>
    {
        public CreateBatchTransferCommandValidator()
        {
            // The handler reads Items.First() for the batch name and resource type, which throws
            // on an empty list.
            RuleFor(x => x.Items).NotEmpty();
            RuleFor(x => x.DestinationCiFolderId)
                .NotEmpty()
                .When(command => command.Direction == TransferDirection.Upload)
                .WithMessage("The Destination Ci Folder ID must be specified for upload batches.");

            RuleFor(x => x.CiSpaceId).NotEmpty();
            // Each item is checked against the item rules, so per-item errors surface with the
            // command's errors.
            RuleForEach(x => x.Items).SetValidator(new BatchItemDto.BatchItemDtoValidator());

            RuleFor(x => x.Direction).IsInEnum();
        }
    }
}

public class CreateBatchTransferCommandHandler : IRequestHandler<CreateBatchTransferCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _user;
    private readonly ITransferTracker _transferTracker;
    private readonly ISender _sender;
    private readonly ILogger<CreateBatchTransferCommandHandler> _logger;
    /// <summary>
    /// Local paths already handed out by this handler instance. Asset and folder items share it, so
    /// a folder cannot take a path an asset already used.
    /// </summary>
    private readonly HashSet<string> _addedItemPaths;

    public CreateBatchTransferCommandHandler(
        IApplicationDbContext context,
        ICurrentUser user,
        ITransferTracker transferTracker,
        ISender sender,
        ILogger<CreateBatchTransferCommandHandler> logger)
    {
        _context = context;
        _user = user;
        _transferTracker = transferTracker;
        _sender = sender;
        _logger = logger;
        _addedItemPaths = [];
    }

    public async Task Handle(CreateBatchTransferCommand request, CancellationToken cancellationToken)
    {
        List<BatchItem> batchAssets = new();
        // Example: items "a.jpg", "b" and "c" give the batch name "a.jpg (+2)".
        string batchName = request.Items.First().Name;
        if (request.Items.Count > 1)
            batchName += $" (+{request.Items.Count - 1})";
        _logger.LogInformation("Creating batch: {@BatchName}: Request {@Request}", batchName, request);

        // Only assets count toward FileCount and the size loop. Folders are handled separately
        // below.
        var assets = request.Items.Where(dto => dto.Type == BatchItemType.Asset).ToList();

        string? drive = null;
        if (!string.IsNullOrWhiteSpace(request.DestinationFolder))
        {
            // GetPathRoot keeps only the root; for example, "D:\Transfers\In" gives "D:\" on
            // Windows.
            drive = Path.GetPathRoot(request.DestinationFolder)!;
        }
        // Save batch
        var batch = new BatchTransfer
        {
            Name = batchName,
            FileCount = assets.Count,
            TransferStatus = BatchTransferStatus.InProgress,
            PrepareStatus = PrepareStatus.Pending,
            VerificationStatus = VerificationStatus.Pending,
            Direction = request.Direction,
            CreatedById = _user.GetUserId()!.Value,
            CiSpaceId = request.CiSpaceId,
            IsCatalog = request.IsCatalog,
            DestinationCiFolderId = request.Direction == TransferDirection.Upload ? request.DestinationCiFolderId : null,
            IntegrationInvocationRequestId = string.IsNullOrWhiteSpace(request.IntegrationInvocationRequestId) ? null : request.IntegrationInvocationRequestId.Trim(),
            IntegrationInvocationClientRequestId = string.IsNullOrWhiteSpace(request.IntegrationInvocationClientRequestId) ? null : request.IntegrationInvocationClientRequestId.Trim(),
            ClientPath = request.DestinationFolder,
            ClientDriveName = drive,
            HasAvailableDiskSpace = false,
            ResourceType = GetBatchResourceType(request),
            WatchFolderId = request.WatchFolderId,
            WatchDirectoryId = request.WatchDirectoryId,
        };
        // This must run before the items are built, because each item's ServerAbsolutePath is
        // computed from batch.ServerPath. A failure leaves ServerPath as it was and creation
        // continues.
        await TryResolveBatchServerPath(batch, request.DestinationCiFolderId, cancellationToken);

        long totalSize = 0;

        foreach (var itemDto in assets)
        {
            var itemPath = GetItemPath(itemDto, request.DestinationFolder);
            // Collisions are checked against the final path, so two assets with the same name
            // under one folder become "x.txt" and "x (1).txt".
            itemPath = HandlePathCollisions(itemPath);

            var itemName = Path.GetFileName(itemPath);
            // The batch is not saved yet, so its database id is not assigned here. The item is
            // also attached through the Batch reference and batch.Items.
            var batchAsset = new BatchItem
            {
                Name = itemName,
                Type = BatchItemType.Asset,
                CiId = itemDto.Id,
                Size = itemDto.Size,
                ParentCiFolderId = itemDto.ParentFolderId,
                CiSpaceId = request.CiSpaceId,
                IsFromCatalog = request.IsCatalog,
                CreatedById = _user.GetUserId()!.Value,
                Direction = request.Direction,
                Path = itemPath,
                ServerAbsolutePath = ServerPathHelper.ResolveBatchItemServerPath(itemName, batch.ServerPath, request.Direction),
                FolderPath = Path.GetDirectoryName(itemPath),
                TransferStatus = TransferStatus.Pending,
                PrepareStatus = PrepareStatus.Pending,
                VerificationStatus = VerificationStatus.Pending,
                Batch = batch,
                OverrideExistingFile = request.OverrideExistingFiles,
                BatchId = batch.Id,
                CiMd5Checksum = itemDto.CiMd5Checksum,
                WatchFolderId = itemDto.WatchFolderId,
                WatchDirectoryId = itemDto.WatchDirectoryId,
                WatchFileId = itemDto.WatchFileId
            };
            batchAssets.Add(batchAsset);
            batch.Items.Add(batchAsset);

            totalSize += itemDto.Size;
        }

        var folderDtos = request.Items.Where(dto => dto.Type == BatchItemType.Folder).ToList();
        var savedFolderItems = CreateFolderItems(request, batch, folderDtos, cancellationToken);
        // Folder items are created with Size 0, so only assets change the total; for example,
        // assets of 10 and 20 bytes plus one folder give 30.
        totalSize += savedFolderItems.Sum(item => item.Size);

        batch.Size = totalSize;
        batch.HasAvailableDiskSpace = true;

        _context.BatchTransfers.Add(batch);
        // Items reach the database through batch.Items, so adding only the batch inserts the batch
        // and all of its items.
        await _context.SaveChangesAsync(cancellationToken);

        // The batch is tracked once it is saved, so the tracker keys it by its real id.
        _transferTracker.TrackBatch(batch);
    }

    /// <summary>
    /// Downloads return at once, leaving ServerPath unset. For uploads, any exception from the send
    /// is logged and swallowed, so the batch is still created without a server path. The batch id
    /// logged here is the one before the save.
    /// </summary>
    private async Task TryResolveBatchServerPath(
        BatchTransfer batch,
        string? destinationCiFolderId,
        CancellationToken cancellationToken)
    {
        if (batch.Direction != TransferDirection.Upload)
            return;

        try
        {
            var resolvedServerPath = await _sender.Send(
                new ResolveServerPathCommand(batch.CiSpaceId, batch.IsCatalog, destinationCiFolderId),
                cancellationToken);

            batch.ServerPath = resolvedServerPath;
            _logger.LogInformation(
                "Resolved server path for batch {BatchId}: {ServerPath}",
                batch.Id,
                resolvedServerPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to build server path for batch {BatchId}", batch.Id);
        }
    }

    /// <summary>
    /// Example: two or more items give Multiple whatever their types, a single folder gives Folder,
    /// and a single asset gives File.
    /// </summary>
    private BatchTransferResourceType GetBatchResourceType(CreateBatchTransferCommand request)
    {
        var any = request.Items.Count > 1;
        if (any) return BatchTransferResourceType.Multiple;

        var singleItem = request.Items.First();
        if (singleItem.Type == BatchItemType.Folder)
            return BatchTransferResourceType.Folder;

        return BatchTransferResourceType.File;
    }

    /// <summary>
    /// A given Path wins as-is. Otherwise the sanitised name is joined to the destination folder;
    /// for example, "C:\Dest" and "a:b.txt" give "C:\Dest\a_b.txt" on Windows. A null folder makes
    /// Path.Combine throw ArgumentNullException.
    /// </summary>
    private string GetItemPath(BatchItemDto itemDto, string? destinationFolder)
    {
        if (!string.IsNullOrWhiteSpace(itemDto.Path))
        {
            return itemDto.Path;
        }

        return Path.Combine(destinationFolder, SanitizeFileName(itemDto.Name));
    }

    /// <summary>
    /// Builds folder items the same way as assets, with size and asset count set to 0. It
    /// increments the batch's FolderCount once per folder and returns the new items so the caller
    /// can add their sizes.
    /// </summary>
    private List<BatchItem> CreateFolderItems(
        CreateBatchTransferCommand request,
        BatchTransfer batch,
        List<BatchItemDto> folderDtos,
        CancellationToken cancellationToken)
    {
        var folderIds = folderDtos.Select(dto => dto.Id).ToHashSet();
        var savedFolderItems = new List<BatchItem>();

        foreach (var folderDto in folderDtos)
        {
            var folderItemPath = GetItemPath(folderDto, request.DestinationFolder);
            folderItemPath = HandlePathCollisions(folderItemPath);

            var folderItemName = Path.GetFileName(folderItemPath);
            if (request.Direction == TransferDirection.Upload)
            {
                // Only the name and the server path use the sanitised form. The local Path keeps
                // the unsanitised folder path.
                folderItemName = CiNameSanitizer.SanitizeFolderName(folderItemName);
            }

            var batchFolder = new BatchItem
            {
                Name = folderItemName,
                Type = BatchItemType.Folder,
                CiId = folderDto.Id,
                ParentCiFolderId = folderDto.ParentFolderId,
                CiSpaceId = request.CiSpaceId,
                IsFromCatalog = request.IsCatalog,
                CreatedById = _user.GetUserId()!.Value,
                Direction = request.Direction,
                Path = folderItemPath,
                ServerAbsolutePath = ServerPathHelper.ResolveBatchItemServerPath(folderItemName, batch.ServerPath, request.Direction),
                FolderPath = Path.GetDirectoryName(folderItemPath),
                TransferStatus = TransferStatus.Pending,
                PrepareStatus = PrepareStatus.Pending,
                VerificationStatus = VerificationStatus.Pending,
                Batch = batch,
                OverrideExistingFile = request.OverrideExistingFiles,
                TotalAssetCount = 0,
                BatchId = batch.Id,
                CiMd5Checksum = null,
                Size = 0,
            };
            savedFolderItems.Add(batchFolder);
            batch.Items.Add(batchFolder);
            batch.FolderCount++;
        }

        return savedFolderItems;
    }

    /// <summary>
    /// Replaces every character the current platform forbids in file names with '_'. That set
    /// differs between Windows and other systems.
    /// </summary>
    string SanitizeFileName(string fileName)
    {
        foreach (char c in System.IO.Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(c, '_');
        }

        return fileName;
    }

    /// <summary>
    /// Each try rebuilds the name from the original path, so suffixes don't stack: if "C:\D\a.txt"
    /// is taken it tries "a (1).txt", then "a (2).txt". The chosen path is recorded so later items
    /// avoid it.
    /// </summary>
    private string HandlePathCollisions(string path)
    {
        var originalPath = path;
        var counter = 1;

        while (_addedItemPaths.Contains(path))
        {
            var directory = Path.GetDirectoryName(originalPath);
            var filenameWithoutExt = Path.GetFileNameWithoutExtension(originalPath);
            var extension = Path.GetExtension(originalPath);
            path = Path.Combine(directory!, $"{filenameWithoutExt} ({counter}){extension}");
            counter++;
        }

        _addedItemPaths.Add(path);
        return path;
    }
}
