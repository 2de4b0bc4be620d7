/*
 * Deletes the files of canceled batch transfers that asked for deletion on cancel, one batch per
 * call to CleanupNextBatchAsync. A call first claims the oldest Pending batch under a semaphore by
 * setting it to InProgress and saving. It then passes the batch Id to the download or upload
 * cleanup service, chosen by the batch's direction. Finally it saves Completed on success, or
 * Failed when an exception is thrown.
 */
using Ardalis.GuardClauses;
using Application.Common.Interfaces;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Application.Services;

public class BatchCleanupService : IBatchCleanupService
{
    private readonly IApplicationDbContext _dbContext;
    private readonly IDownloadBatchCleanupService _downloadBatchCleanupService;
    private readonly IUploadBatchCleanupService _uploadBatchCleanupService;
    private readonly ILogger<BatchCleanupService> _logger;
    /// <summary>
    /// With a count of one, this lets only one caller at a time run the query-and-claim step in
    /// this instance.
    /// </summary>
    private readonly SemaphoreSlim _semaphore;

    public BatchCleanupService(
        IApplicationDbContext dbContext,
        IDownloadBatchCleanupService downloadBatchCleanupService,
        IUploadBatchCleanupService uploadBatchCleanupService,
        ILogger<BatchCleanupService> logger
    )
    {
        _dbContext = dbContext;
        _downloadBatchCleanupService = downloadBatchCleanupService;
        _uploadBatchCleanupService = uploadBatchCleanupService;
        _logger = logger;
        _semaphore = new SemaphoreSlim(1, 1);
    }

    public async Task CleanupNextBatchAsync(CancellationToken cancellationToken)
    {
        BatchTransfer? batch = await GetNextBatchToCleanAsync(cancellationToken);

        if (batch == null)
        {
            return;
        }

        _logger.LogInformation("Starting cleanup for batch {Batch}", batch);
        try
        {
            // A batch whose direction is neither Download nor Upload skips deletion and is still
            // marked Completed.
            if (batch.Direction == TransferDirection.Download)
            {
                await _downloadBatchCleanupService.DeleteDownloadedFilesAsync(batch.Id, cancellationToken);
            }
            else if (batch.Direction == TransferDirection.Upload)
            {
                await _uploadBatchCleanupService.DeleteUploadedFilesAsync(batch.Id, cancellationToken);
            }
            
            // Completed is set only after the delete call returns without throwing.
            batch.CleanupStatus = BatchCleanupStatus.Completed;
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Completed cleanup for batch {Batch}", batch);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"Error during cleanup for batch {Batch}", batch);
            // Once saved as Failed, the batch no longer matches the Pending filter, so later calls
            // do not pick it again.
            batch.CleanupStatus = BatchCleanupStatus.Failed;
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    private async Task<BatchTransfer?> GetNextBatchToCleanAsync(CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // A batch is eligible only when it is Canceled and its DeleteFilesOnCancel flag is
            // set.
            IQueryable<BatchTransfer> query = _dbContext.BatchTransfers
                .Where(bt => bt.TransferStatus == BatchTransferStatus.Canceled)
                .Where(bt => bt.DeleteFilesOnCancel);

            // Among the eligible Pending batches, the one with the earliest CreatedOn is taken.
            BatchTransfer? batch = await query
                .Where(bt => bt.CleanupStatus == BatchCleanupStatus.Pending)
                .OrderBy(bt => bt.CreatedOn)
                .FirstOrDefaultAsync(cancellationToken);

            if (batch is null)
            {
                return null;
            }
            else
            {
                // InProgress is saved before the semaphore is released, so a later call in this
                // instance no longer sees this batch as Pending.
                batch.CleanupStatus = BatchCleanupStatus.InProgress;
                await _dbContext.SaveChangesAsync(cancellationToken);
                return batch;
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }
}
