/*
 * Resumes the current user's oldest download batch that was paused for lack of storage, once
 * enough space is available again. `ProcessNextBatchAsync` handles at most one batch per call. It
 * first selects the batch, then checks its free space. If the check passes, it clears the pause
 * flags, saves them, and then sends `ResumeBatchCommand`. If the space check throws, the batch is
 * resumed anyway rather than kept paused.
 */
using Application.Batches.Commands;
using Application.Common.Interfaces;
using Application.Users;
using CiApi;
using Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public class CheckStorageAndResumeTransfersService(
    IApplicationDbContext dbContext,
    ICiApiClient ciApi,
    IFileSystemService fileSystemService,
    ISender sender,
    ILogger<CheckStorageAndResumeTransfersService> logger,
    ICurrentUser currentUser) : ICheckStorageAndResumeTransfersService
{
    public async Task ProcessNextBatchAsync(CancellationToken cancellationToken)
    {
        var batch = await GetNextBatchToProcessAsync(cancellationToken);
        if (batch is null)
            return;

        bool hasEnoughSpace;
        try
        {
            // Each call processes at most one batch, so a caller has to call repeatedly to work
            // through several paused batches.
            hasEnoughSpace = await HasSufficientSpaceAsync(batch, cancellationToken);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error checking storage for batch {BatchId}. Trying the transfer again while assuming there is enough space", batch.Id);
            // Still dont mark the batch as no space available as we dont know if this error will persist
            hasEnoughSpace = true;
        }

        if (!hasEnoughSpace)
            return;

        logger.LogInformation("Resuming batch as sufficient storage is now available: {Batch}", batch);

        // The pause flags are saved before `ResumeBatchCommand` is sent, so the command's handler
        // reads the batch as no longer paused for lack of storage.
        batch.HasAvailableDiskSpace = true;
        batch.PauseSource = null;
        await dbContext.SaveChangesAsync(cancellationToken);
        await sender.Send(new ResumeBatchCommand(batch.Id), cancellationToken);
    }

    private async Task<bool> HasSufficientSpaceAsync(Domain.Entities.BatchTransfer batch, CancellationToken cancellationToken)
    {
        // Only the bytes still to transfer are checked. For example, Size 1000 with
        // TransferredSize 400 needs 600 free bytes.
        var pendingSize = batch.Size - batch.TransferredSize;

        if (batch.Direction == TransferDirection.Download)
            return await fileSystemService.HasSufficientSpaceAsync(batch.ClientPath!, pendingSize);

        // For directions other than download, the free space is taken from the remote space's
        // storage record.
        var space = await ciApi.GetSpaceAsync(batch.CiSpaceId, batch.IsCatalog, cancellationToken);
        var freeSpace = space.Storage.Free;
        return freeSpace >= pendingSize;
    }

    private async Task<Domain.Entities.BatchTransfer?> GetNextBatchToProcessAsync(CancellationToken cancellationToken)
    {
        var userId = currentUser.GetUserId();
        // Only batches created by the calling user are considered, and the oldest one by
        // `CreatedOn` is chosen first.
        return await dbContext.BatchTransfers
            .Where(b => b.CreatedById == userId)
            .Where(b => b.TransferStatus == BatchTransferStatus.Paused)
            .Where(b => b.PauseSource == BatchPauseSource.InsufficientStorage)
            .Where(b => b.Direction == TransferDirection.Download) // Space check is only relevant for downloads until we do partial upload initiation
            .OrderBy(b => b.CreatedOn)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
