/*
 * Checks how the program's batch status service, folder scan service and file verification worker
 * turn seeded item rows into batch and item states. Each test builds a fresh ProgramHost, seeds
 * rows through SeedBatchAsync, changes columns straight in the database context and runs a service
 * through host.RunAsync. It then reads the rows back with BatchAsync or a query. Steps within a
 * test run in sequence, so later assertions depend on the rows left by earlier steps.
 */
using Application.Common.Interfaces;
using Application.Services;
using Application.Uploads.Services;
using Application.Workers;
using Domain.Entities;
using Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IpcServer.Tests;

/// <summary>
/// The rules that every batch rests on, run by the program's own services over seeded rows.
/// </summary>
public class BatchRulesTests
{
    [Fact]
    public async Task ABatchRollsUpFromItsItems()
    {
        await using var host = await ProgramHost.CreateAsync();
        // Each seed call makes a separate batch with one Asset item per status given, so these
        // four batches differ only in their items' transfer states.
        var done = await SeedBatchAsync(host, TransferStatus.Completed, TransferStatus.Completed);
        var failed = await SeedBatchAsync(host, TransferStatus.Completed, TransferStatus.Failed);
        var running = await SeedBatchAsync(host, TransferStatus.Completed, TransferStatus.InProgress);
        // A batch with a folder still to be scanned may have more files to come.
        var preparing = await SeedBatchAsync(host, TransferStatus.Completed, TransferStatus.Failed);
        await host.RunAsync<IApplicationDbContext>(async context =>
        {
            // This folder item is only added here and reaches the database at SaveChangesAsync,
            // after both ExecuteUpdateAsync calls, which run at once. So the verification update
            // below leaves it out, and it stays Pending.
            context.BatchItems.Add(new BatchItem
            {
                Name = "folder", Path = "/tmp/folder", ServerAbsolutePath = null, FolderPath = "/tmp", CiId = "f-2", ParentCiFolderId = "f-1", CiSpaceId = "workspace-io",
                CiMd5Checksum = null, CreatedById = host.UserId, BatchId = preparing, IsFromCatalog = false, Size = 0, Type = BatchItemType.Folder,
                Direction = TransferDirection.Upload, TransferStatus = TransferStatus.Pending, PrepareStatus = PrepareStatus.Pending, VerificationStatus = VerificationStatus.Pending
            });
            await context.BatchTransfers.Where(b => b.Id == preparing).ExecuteUpdateAsync(b => b.SetProperty(x => x.PrepareStatus, PrepareStatus.Pending).SetProperty(x => x.FolderCount, 1));
            // Of the two seeded files, the Failed one gets VerificationStatus.Failed and the
            // Completed one gets Verified.
            await context.BatchItems.Where(i => i.BatchId == preparing).ExecuteUpdateAsync(i => i.SetProperty(x => x.VerificationStatus,
                x => x.TransferStatus == TransferStatus.Failed ? VerificationStatus.Failed : VerificationStatus.Verified));
            await context.SaveChangesAsync(CancellationToken.None);
        });

        await host.RunAsync<IBatchStatusService>(service => service.UpdateBatchStatusesAsync(CancellationToken.None));
        Assert.Equal(BatchTransferStatus.Completed, (await BatchAsync(host, done)).TransferStatus);
        Assert.Equal(BatchTransferStatus.InProgress, (await BatchAsync(host, running)).TransferStatus);
        // Before CanRetry is cleared below, a batch with a failed item is still reported
        // InProgress rather than Failed.
        Assert.Equal(BatchTransferStatus.InProgress, (await BatchAsync(host, failed)).TransferStatus);

        // A failure that can't be retried fails the batch once every other item has ended.
        await host.RunAsync<IApplicationDbContext>(context => context.BatchItems
            .Where(item => item.BatchId == failed || item.BatchId == preparing).ExecuteUpdateAsync(item => item.SetProperty(i => i.CanRetry, false)));
        // The done batch's items are marked Verified so that the second status update can roll
        // verification up to the batch.
        await host.RunAsync<IApplicationDbContext>(context => context.BatchItems
            .Where(item => item.BatchId == done).ExecuteUpdateAsync(item => item.SetProperty(i => i.VerificationStatus, VerificationStatus.Verified)));
        await host.RunAsync<IBatchStatusService>(service => service.UpdateBatchStatusesAsync(CancellationToken.None));

        // With CanRetry now false and its other item Completed, the failed batch ends Failed.
        Assert.Equal(BatchTransferStatus.Failed, (await BatchAsync(host, failed)).TransferStatus);
        var stillPreparing = await BatchAsync(host, preparing);
        // Its folder item is still Pending and its PrepareStatus was set to Pending, so the batch
        // stays InProgress and Verifying even though both its files have ended.
        Assert.Equal((BatchTransferStatus.InProgress, VerificationStatus.Verifying), (stillPreparing.TransferStatus, stillPreparing.VerificationStatus));
        Assert.Equal(VerificationStatus.Verified, (await BatchAsync(host, done)).VerificationStatus);

        // A folder gone from disk before its scan fails, so the batch's preparation can end.
        await Assert.ThrowsAsync<Ardalis.GuardClauses.NotFoundException>(() => host.RunAsync<ILocalFolderScanService>(service => service.ScanNextFolderAsync(CancellationToken.None)));
        // The scan above throws NotFoundException for the seeded folder, and afterwards the folder
        // item is marked Failed.
        await host.RunAsync<IApplicationDbContext>(async context => Assert.Equal(TransferStatus.Failed,
            (await context.BatchItems.SingleAsync(item => item.BatchId == preparing && item.Type == BatchItemType.Folder)).TransferStatus));
    }

    [Fact]
    public async Task AChecksumMismatchFailsTheItemsVerification()
    {
        await using var host = await ProgramHost.CreateAsync();
        var batch = await SeedBatchAsync(host, TransferStatus.Completed, TransferStatus.Completed);
        await host.RunAsync<IApplicationDbContext>(async context =>
        {
            // The batch row is set Completed with ExecuteUpdateAsync, which writes to the database
            // without going through the change tracker.
            await context.BatchTransfers.Where(b => b.Id == batch).ExecuteUpdateAsync(b => b.SetProperty(x => x.TransferStatus, BatchTransferStatus.Completed));
            // Ordering by Id keeps items[0] and items[1] the same rows here and in the read-back
            // below.
            var items = await context.BatchItems.Where(item => item.BatchId == batch).OrderBy(item => item.Id).ToListAsync();
            // The first item's local and CI checksums match while the second's differ, so only the
            // second should fail verification.
            items[0].LocalMd5Checksum = items[0].CiMd5Checksum = "aaaa";
            (items[1].LocalMd5Checksum, items[1].CiMd5Checksum) = ("aaaa", "bbbb");
            await context.SaveChangesAsync(CancellationToken.None);
        });

        // The worker is taken from the host's registered hosted services and started and stopped
        // by hand.
        var worker = host.Host.Services.GetServices<IHostedService>().OfType<FileVerificationWorker>().Single();
        await worker.StartAsync(CancellationToken.None);
        // One second is the only wait, so the assertions assume the worker finishes its pass in
        // that time.
        await Task.Delay(1000);
        await worker.StopAsync(CancellationToken.None);

        await host.RunAsync<IApplicationDbContext>(async context =>
        {
            var items = await context.BatchItems.Where(item => item.BatchId == batch).OrderBy(item => item.Id).ToListAsync();
            Assert.Equal(VerificationStatus.Verified, items[0].VerificationStatus);
            Assert.Equal(VerificationStatus.Failed, items[1].VerificationStatus);
            Assert.True(items[1].IsVerificationFailed);
        });
    }

    private static async Task<BatchTransfer> BatchAsync(ProgramHost host, long id)
    {
        BatchTransfer? batch = null;
        // AsNoTracking reads the stored row rather than a tracked copy, so changes made through
        // ExecuteUpdateAsync show up.
        await host.RunAsync<IApplicationDbContext>(async context => batch = await context.BatchTransfers.AsNoTracking().SingleAsync(b => b.Id == id));
        return batch!;
    }

    public static async Task<long> SeedBatchAsync(ProgramHost host, params TransferStatus[] itemStatuses)
    {
        long id = 0;
        await host.RunAsync<IApplicationDbContext>(async context =>
        {
            // FileCount equals the number of statuses, and every seeded batch starts as a ready,
            // in-progress upload.
            var batch = new BatchTransfer
            {
                Name = "seeded", CiSpaceId = "workspace-io", ClientPath = null, ClientDriveName = null, CreatedById = host.UserId,
                Direction = TransferDirection.Upload, TransferStatus = BatchTransferStatus.InProgress, PrepareStatus = PrepareStatus.Ready, VerificationStatus = VerificationStatus.Pending,
                FileCount = itemStatuses.Length, ResourceType = BatchTransferResourceType.Multiple, IsCatalog = false, HasAvailableDiskSpace = true
            };
            foreach (var (status, index) in itemStatuses.Select((status, index) => (status, index)))
            {
                // Setting the Batch navigation while BatchId is 0 lets EF Core fill in the foreign
                // key when the batch is saved.
                batch.Items.Add(new BatchItem
                {
                    Name = $"file{index}", Path = $"/tmp/file{index}", ServerAbsolutePath = null, FolderPath = "/tmp", CiId = $"a-{index}",
                    ParentCiFolderId = "f-1", CiSpaceId = "workspace-io", CiMd5Checksum = null, CreatedById = host.UserId, Batch = batch, BatchId = 0, IsFromCatalog = false, Size = 10,
                    Type = BatchItemType.Asset, Direction = TransferDirection.Upload, TransferStatus = status, PrepareStatus = PrepareStatus.Ready, VerificationStatus = VerificationStatus.Pending
                });
            }

            context.BatchTransfers.Add(batch);
            await context.SaveChangesAsync(CancellationToken.None);
            // The id is read after SaveChangesAsync, once the database has assigned it.
            id = batch.Id;
        });
        return id;
    }
}
