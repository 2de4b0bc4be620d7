using Application.Common.Interfaces;
using Application.Helpers;
using Application.Services;
using Application.Users;
using Ardalis.GuardClauses;
using Domain.Common;
using Domain.Entities;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Uploads.Services;

/// <summary>
/// Service responsible for scanning local folders and preparing them for upload by creating batch items and certain records.
/// </summary>
public class LocalFolderScanService : ILocalFolderScanService
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUser _user;
    private readonly IPublisher _publisher;
    private readonly IFileSystemService _fileSystem;
    private readonly ILogger<LocalFolderScanService> _logger;

    /// <summary>
    /// Chunk size for bulk-insert operations.
    /// </summary>
    private const int InsertChunkSize = 500;

    public LocalFolderScanService(
        IApplicationDbContext context,
        ICurrentUser user,
        IPublisher publisher,
        IFileSystemService fileSystem,
        ILogger<LocalFolderScanService> logger)
    {
        _context = context;
        _user = user;
        _publisher = publisher;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// Scans the next folder that needs to be prepared for upload and processes its immediate children.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the scanning operation.</param>
    public async Task ScanNextFolderAsync(CancellationToken cancellationToken)
    {
        BatchItem? folder = await GetNextFolderToScanAsync(cancellationToken);

        if (folder is null)
        {
            return;
        }

        await ScanOneLevelAsync(folder, cancellationToken);
    }

    /// <summary>
    /// Retrieves the next folder that needs to be scanned for upload preparation.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>The next folder to scan, or null if no folders are pending.</returns>
    private static readonly SemaphoreSlim GetNextFolderSemaphore = new(1, 1);
    /// <summary>
    /// The static semaphore gates every instance of this service in the process, so two concurrent
    /// scans never claim the same NotStarted folder between the query and the save.
    /// </summary>
    private async Task<BatchItem?> GetNextFolderToScanAsync(CancellationToken cancellationToken)
    {
        await GetNextFolderSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Oldest folder first, so parents are scanned before the children they spawn. Only the
            // current user's folders are eligible, and only while the batch transfer is Initiated.
            BatchItem? folder = await _context.BatchItems
                .Include(f => f.Batch)
                .Where(f => f.CreatedById == _user.GetUserId().Value)
                .Where(f => f.Batch.TransferStatus == BatchTransferStatus.InProgress)
                .Where(f => f.Type == BatchItemType.Folder)
                .Where(f => f.Direction == TransferDirection.Upload)
                .Where(f => f.PrepareStatus == PrepareStatus.Pending)
                .OrderBy(f => f.CreatedOn)
                .FirstOrDefaultAsync(cancellationToken);

            if (folder is not null)
            {
                // Marking Started and saving inside the gate is the claim; once the permit is
                // released, the next caller's query no longer matches this row.
                folder.PrepareStatus = PrepareStatus.Preparing;
                await _context.SaveChangesAsync(cancellationToken);
            }

            return folder;
        }
        finally
        {
            // Release is in finally deliberately: this gate exists to serialize the
            // "claim a folder to scan" step. If we leaked the permit on an exception path or cancellation,
            // every future ScanNextFolderAsync call would block forever on WaitAsync.
            GetNextFolderSemaphore.Release();
        }
    }

    

    /// <summary>
    /// Processes a single folder level, creating child folder and asset records.
    /// </summary>
    /// <param name="folder">The folder to process.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    private async Task ScanOneLevelAsync(BatchItem folder, CancellationToken cancellationToken)
    {
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        _logger.LogInformation("Scanning folder for upload: {Path}", folder.Path);

        try
        {
            // A missing directory throws inside the try block, so the folder is marked failed.
            if (!_fileSystem.DirectoryExists(folder.Path))
            {
                throw new NotFoundException(folder.Path, nameof(BatchItem));
            }

            System.IO.Abstractions.IDirectoryInfo dirInfo = _fileSystem.GetDirectoryInfo(folder.Path);

            // Folders are inserted before files, and each chunk is saved as it goes. A failure
            // partway through leaves earlier chunks stored, and the counters already include them.
            await InsertChildFoldersAsync(folder, cancellationToken, dirInfo);

            await InsertChildFilesAsync(folder, cancellationToken, dirInfo);

            // Completed is set only after both enumerations finish, and it is saved before the
            // empty-root check reads the batch.
            folder.PrepareStatus = PrepareStatus.Ready;
            await _context.SaveChangesAsync(cancellationToken);

            // If this is a BatchRoot and the Batch has no file/folder items, the Folder itself is an empty folder.
            // This is a terminal state; mark all statuses as Completed so it appears greyed out / done in the UI.
            if (folder.IsBatchRoot() && folder.IsEmpty())
            {
                // Prepare, transfer and verification are all completed together for an empty root,
                // so no later stage waits on a batch that has nothing to move.
                folder.Batch.PrepareStatus = PrepareStatus.Ready;
                folder.Batch.TransferStatus = BatchTransferStatus.Completed;
                folder.Batch.CompletedOn = DateTime.UtcNow;
                folder.Batch.VerificationStatus = VerificationStatus.Verified;
                await _context.SaveChangesAsync(cancellationToken);

                // The event carries the batch's own counters, which are zero or unchanged here
                // because nothing was inserted.
                await _publisher.Publish(new BatchCompleted
                {
                    BatchId = folder.Batch.Id,
                    Name = folder.Batch.Name,
                    Status = folder.Batch.TransferStatus,
                    Direction = folder.Batch.Direction,
                    ResourceType = folder.Batch.ResourceType,
                    Size = folder.Batch.Size,
                    FileCount = folder.Batch.FileCount,
                    FailedCount = folder.Batch.FailedCount,
                    CompletedCount = folder.Batch.VerifiedCount,
                    ClientPath = folder.Batch.ClientPath,
                    ServerPath = folder.Batch.ServerPath,
                    WatchFolderId = folder.Batch.WatchFolderId,
                    WatchDirectoryId = folder.Batch.WatchDirectoryId,
                }, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning folder for upload: {Path}", folder.Path);
            // The failure is recorded and saved before rethrowing, so the caller still sees the
            // exception. This save reuses the same token, so after cancellation it may throw too.
            folder.Fail(ex);
            await _context.SaveChangesAsync(cancellationToken);
            throw;
        }
        finally
        {
            sw.Stop();
            _logger.LogInformation("Completed scanning folder for upload: {Path} in {ElapsedMilliseconds} ms", folder.Path, sw.ElapsedMilliseconds);

        }
    }

    /// <summary>
    /// Enumerates and creates BatchItem entries for child folders of the specified folder.
    /// </summary>
    /// <param name="folder">The parent folder being processed.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <param name="dirInfo">The filesystem directory information for folder enumeration.</param>
    private async Task InsertChildFoldersAsync(BatchItem folder, CancellationToken cancellationToken, System.IO.Abstractions.IDirectoryInfo dirInfo)
    {
        // Chunking by 500 bounds both the IN-list sent for the dedup query and the bulk insert.
        // For example, 1,200 subfolders become chunks of 500, 500 and 200.
        foreach (System.IO.Abstractions.IDirectoryInfo[] dirChunk in _fileSystem.SafeEnumerateDirectories(dirInfo).Chunk(InsertChunkSize))
        {
            // Cooperative cancellation between chunks.
            cancellationToken.ThrowIfCancellationRequested();

            // HashSet membership for the dedup probe.
            HashSet<string> chunkPaths = dirChunk.Select(d => d.FullName).ToHashSet();

            // Paths already stored for this batch are skipped, so rescanning a folder does not
            // create duplicate rows. The check compares exact path strings and covers only folder
            // items.
            HashSet<string> existingPaths = await _context.BatchItems
                .Where(i => i.BatchId == folder.BatchId
                            && i.Type == BatchItemType.Folder
                            && chunkPaths.Contains(i.Path))
                .Select(i => i.Path)
                .ToHashSetAsync(cancellationToken);

            List<BatchItem> foldersToInsert = dirChunk
                .Where(dir => !existingPaths.Contains(dir.FullName))
                .Select(dir => new BatchItem
                {
                    Name = CiNameSanitizer.SanitizeFolderName(dir.Name),
                    Path = dir.FullName,
                    ServerAbsolutePath = ServerPathHelper.ResolveBatchItemServerPath(CiNameSanitizer.SanitizeFolderName(dir.Name), folder.ServerAbsolutePath, TransferDirection.Upload),
                    FolderPath = folder.Path,
                    ParentId = folder.Id,
                    RootFolderId = folder.RootFolderId ?? folder.Id,
                    CreatedById = _user.GetUserId()!.Value,
                    CiSpaceId = folder.CiSpaceId,
                    CiId = null,
                    ParentCiFolderId = folder.CiId,
                    BatchId = folder.BatchId,
                    Type = BatchItemType.Folder,
                    TransferStatus = TransferStatus.Pending,
                    PrepareStatus = PrepareStatus.Pending,
                    VerificationStatus = VerificationStatus.Pending,
                    Direction = TransferDirection.Upload,
                    Size = 0,
                    CiMd5Checksum = null,
                    IsFromCatalog = folder.IsFromCatalog
                })
                .ToList();

            // Counters increase by the number actually inserted, not the chunk size. For example,
            // if a chunk of 500 has 20 known paths, both counts rise by 480.
            await _context.BulkInsertEntitiesAsync(foldersToInsert, cancellationToken: cancellationToken);

            // Update counters
            folder.TotalFolderCount += foldersToInsert.Count;
            folder.Batch.FolderCount += foldersToInsert.Count;

            // Save after each chunk to keep SaveChanges payloads bounded and to allow cancellation to take effect
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Enumerates and creates BatchItem entries for files in the specified folder.
    /// </summary>
    /// <param name="folder">The parent folder being processed.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <param name="dirInfo">The filesystem directory information for file enumeration.</param>
    private async Task InsertChildFilesAsync(BatchItem folder, CancellationToken cancellationToken, System.IO.Abstractions.IDirectoryInfo dirInfo)
    {
        foreach (System.IO.Abstractions.IFileInfo[] fileChunk in _fileSystem.SafeEnumerateFiles(dirInfo).Chunk(InsertChunkSize))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // HashSet for O(1) dedup probe.
            HashSet<string> chunkPaths = fileChunk.Select(f => f.FullName).ToHashSet();

            // The dedup check uses the same exact-path match as for folders, but limited to file
            // items.
            HashSet<string> existingPaths = await _context.BatchItems
                .Where(i => i.BatchId == folder.BatchId
                            && i.Type == BatchItemType.Asset
                            && chunkPaths.Contains(i.Path))
                .Select(i => i.Path)
                .ToHashSetAsync(cancellationToken);

            // Unlike folders, file names are used unsanitized for both Name and the server path.
            List<BatchItem> assets = fileChunk
                .Where(f => !existingPaths.Contains(f.FullName))
                .Select(f => new BatchItem
                {
                    Name = f.Name,
                    Path = f.FullName,
                    ServerAbsolutePath = ServerPathHelper.ResolveBatchItemServerPath(f.Name, folder.ServerAbsolutePath, TransferDirection.Upload),
                    FolderPath = folder.Path,
                    Size = f.Length,
                    ParentId = folder.Id,
                    RootFolderId = folder.RootFolderId ?? folder.Id,
                    CreatedById = _user.GetUserId()!.Value,
                    CiId = null,
                    ParentCiFolderId = folder.CiId,
                    BatchId = folder.BatchId,
                    Type = BatchItemType.Asset,
                    TransferStatus = TransferStatus.Pending,
                    PrepareStatus = PrepareStatus.Pending,
                    VerificationStatus = VerificationStatus.Pending,
                    Direction = TransferDirection.Upload,
                    CiSpaceId = folder.CiSpaceId,
                    IsFromCatalog = folder.IsFromCatalog,
                    CiMd5Checksum = null
                })
                .ToList();

            await _context.BulkInsertEntitiesAsync(assets, cancellationToken: cancellationToken);

            // Update counters
            folder.TotalAssetCount += assets.Count;
            folder.Batch.FileCount += assets.Count;
            // Batch size adds only the lengths of newly inserted files. For example, files of 10
            // and 30 bytes add 40, and skipped duplicates add nothing.
            folder.Batch.Size += assets.Sum(a => a.Size);

            // Save after each chunk to keep SaveChanges payloads bounded and to allow cancellation to take effect
            await _context.SaveChangesAsync(cancellationToken);
        }
    }
}
