/*
 * Maps BatchTransfer for EF Core. It links each batch to a watch folder and a watch directory, and
 * declares indexes that mostly lead with CreatedById. Those indexes let one user's batches be
 * filtered by status, direction, name or counts.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class BatchTransferConfiguration : IEntityTypeConfiguration<BatchTransfer>
{
    public void Configure(EntityTypeBuilder<BatchTransfer> builder)
    {
        // WithMany() gives WatchFolder no collection of batches. Deleting the folder makes the
        // database delete its batches, and through BatchItem's cascade, their items.
        builder.HasOne(bt => bt.WatchFolder)
            .WithMany()
            .HasForeignKey(bt => bt.WatchFolderId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting the watch directory likewise deletes the batches that reference it.
        builder.HasOne(bt => bt.WatchDirectory)
            .WithMany()
            .HasForeignKey(bt => bt.WatchDirectoryId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.Name, batch.Direction, batch.TransferStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.FileCount, batch.Direction, batch.TransferStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.Direction, batch.TransferStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.CreatedOn, batch.Direction, batch.TransferStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.IntegrationInvocationRequestId
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.IntegrationInvocationClientRequestId
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.TransferStatus, batch.FileCount, batch.VerifiedCount, batch.FailedCount
            }
        );

        // The single-column TransferStatus and PrepareStatus indexes serve queries across all
        // users, where no CreatedById is given.
        builder.HasIndex(batch => new
            {
                batch.TransferStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.PrepareStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.TransferStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.PrepareStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.PrepareStatus, batch.TransferStatus
            }
        );

        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.VerificationStatus
            }
        );

        // This index also spans all users. A query fixing TransferStatus, CleanupStatus and
        // DeleteFilesOnCancel reads its matches in CreatedOn order.
        builder.HasIndex(batch => new
            {
                batch.TransferStatus, batch.CleanupStatus, batch.DeleteFilesOnCancel, batch.CreatedOn
            }
        );

        // Lists one user's batches in a given status and PauseSource, ordered by CreatedOn.
        builder.HasIndex(batch => new
            {
                batch.CreatedById, batch.TransferStatus, batch.PauseSource, batch.CreatedOn
            }
        );
    }
}
