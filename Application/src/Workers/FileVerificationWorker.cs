using Application.Common.Interfaces;
using Application.Services;
using Application.Users;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Workers;

public class FileVerificationWorker(
    IServiceScopeFactory scopeFactory,
    ICurrentUser currentUser,
    IAppConfig appConfig,
    ILogger<FileVerificationWorker> logger) : WorkerBase<FileVerificationWorker>(currentUser, logger)
{
    private readonly int _cpuCoreCount = Environment.ProcessorCount;
    protected override async Task ProcessJobAsync(CancellationToken stoppingToken)
    {
        // A fresh scope gives each run its own database context and keeps it from outliving the
        // job.
        await using var scope = scopeFactory.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

        #region Handle Verification Passed Files
        // Both queries read only rows still Pending or InProgress with both checksums present, so
        // each row moves at most once per run and rows missing either checksum are left for a
        // later run.
        var verifiedQuery = context.BatchItems
            .Where(item => item.CreatedById == currentUser.GetUserId() &&
                           // batch must have finished its transfer and not be canceled
                           item.Batch.TransferStatus != BatchTransferStatus.InProgress &&
                           item.Batch.TransferStatus != BatchTransferStatus.Canceled &&
                           // must belong to an uploadable batch
                           item.Type == BatchItemType.Asset &&
                           // item must be downloaded from the batch
                           item.TransferStatus == TransferStatus.Completed &&
                           // has not been verified
                           (item.VerificationStatus == VerificationStatus.Pending || item.VerificationStatus == VerificationStatus.Verifying) &&
                           // local & CI checksum are present
                           !string.IsNullOrWhiteSpace(item.CiMd5Checksum) &&
                           !string.IsNullOrWhiteSpace(item.LocalMd5Checksum) &&
                           // local checksum matches CI
                           item.LocalMd5Checksum == item.CiMd5Checksum);

        // CI is the source of truth, if success, it has passed
        var verifiedCount = await verifiedQuery.CountAsync(stoppingToken);
        if (verifiedCount > 0)
        {
            logger.LogInformation("✅ Verification Success: Marking {Count} files as completed", verifiedCount);
        }

        // The count and the update are separate statements, so rows changed between them can make
        // the logged count differ from the rows actually written.
        await verifiedQuery.ExecuteUpdateAsync(calls => calls
         .SetProperty(item => item.VerificationStatus, VerificationStatus.Verified), stoppingToken);
        #endregion 

        #region Handle Verification Failed Files
        // The batch filter here is narrower than in the passed query: batches in any status other
        // than InProgress or Completed are skipped, so their mismatching items stay unverified
        // rather than failed.
        var failedVerificationQuery = context.BatchItems
            .Where(item =>
                // created by current user
                item.CreatedById == currentUser.GetUserId() &&
                // must belong to a batch that's in progress or completed
                (item.Batch.TransferStatus == BatchTransferStatus.InProgress || item.Batch.TransferStatus == BatchTransferStatus.Completed) &&
                item.Type == BatchItemType.Asset && // must belong to an uploadable batch
                // item must be downloaded from the batch
                item.TransferStatus == TransferStatus.Completed &&
                // has not been verified
                (item.VerificationStatus == VerificationStatus.Pending || item.VerificationStatus == VerificationStatus.Verifying) &&
                // local & CI checksum are present
                !string.IsNullOrWhiteSpace(item.CiMd5Checksum) &&
                !string.IsNullOrWhiteSpace(item.LocalMd5Checksum) &&

                // local checksum differs from CI
                item.LocalMd5Checksum != item.CiMd5Checksum);

        var failedCount = await failedVerificationQuery.CountAsync(stoppingToken);
        if (failedCount > 0)
        {
            logger.LogInformation("❌ Verification Failed: Marking {Count} files as failed", failedCount);
        }

        // Only rows still Pending or InProgress are matched, so a row already set to Completed by
        // the first update can never be picked up here and marked failed.
        await failedVerificationQuery.ExecuteUpdateAsync(calls => calls
         .SetProperty(item => item.VerificationStatus, VerificationStatus.Failed)
         .SetProperty(item => item.IsVerificationFailed, true), stoppingToken);
        #endregion
    }

    /// <summary>
    /// The value is used directly, in milliseconds; nothing here checks it for zero or negative
    /// values.
    /// </summary>
    protected override int GetIntervalDelay() => appConfig.Current.VerificationWorkerIntervalMs;
    /// <summary>
    /// The result is never below 1, so the worker always runs at least one job at a time.
    /// </summary>
    protected override int GetConcurrency() => Math.Max(1, _cpuCoreCount);
}
