/*
 * Maps BatchItem for EF Core. Each item is tied to its batch and, through ParentId, to a parent
 * item, so items form a tree inside one batch. The file also declares the indexes that item
 * queries seek on.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class BatchItemConfiguration : IEntityTypeConfiguration<BatchItem>
{
    public void Configure(EntityTypeBuilder<BatchItem> builder)
    {
        // Deleting a batch makes the database delete its items too, so code that removes a batch
        // need not remove the items first.
        builder.HasOne(item => item.Batch)
            .WithMany(batchTransfer => batchTransfer.Items)
            .HasForeignKey(item => item.BatchId)
            .OnDelete(DeleteBehavior.Cascade);

        // Paths are unique per batch: batch 1 can't hold two items with Path "a/b.txt", but batch
        // 1 and batch 2 may each hold one, and a second insert into batch 1 fails.
        builder.HasIndex(item => new { item.BatchId, item.Path })
            .IsUnique();

        // Names are unique among siblings: under one parent in one batch, only one item may carry
        // a given Name.
        builder.HasIndex(item => new { item.BatchId, item.ParentId, item.Name })
            .IsUnique();

        // A composite index serves filters on its leading columns. This one helps a query on
        // BatchId alone, or on BatchId with TransferStatus, but not on VerificationStatus alone,
        // since rows are sorted by BatchId first.
        builder.HasIndex(item => new
            {
                item.BatchId, item.TransferStatus, item.VerificationStatus
            }
        );

        // This index and the next seven lead with CreatedById, so they serve per-user lookups such
        // as a user's items by local MD5 checksum.
        builder.HasIndex(item => new
            {
                item.CreatedById, item.LocalMd5Checksum, item.CreatedOn
            }
        );

        builder.HasIndex(item => new
            {
                item.CreatedById, item.LocalMd5Checksum, item.CiMd5Checksum
            }
        );

        builder.HasIndex(item => new
            {
                item.CreatedById, item.Type, item.TransferStatus, item.VerificationStatus
            }
        );

        builder.HasIndex(item => new
            {
                item.CreatedById, item.Type, item.TransferStatus, item.PrepareStatus, item.Direction, item.TotalAssetCount
            }
        );

        builder.HasIndex(item => new
            {
                item.CreatedById, item.Type, item.Direction, item.TransferStatus,
                item.DownloadUrl, item.CreatedOn
            }
        );

        builder.HasIndex(item => new
            {
                item.CreatedById, item.Type, item.TransferStatus, item.Direction, item.IsDownloadable,
                item.RetryCount, item.CanRetry, item.CreatedOn
            }
        );

        builder.HasIndex(item => new
            {
                item.CreatedById, item.Type, item.TransferStatus, item.PrepareStatus,
                item.Direction, item.Path, item.CreatedOn
            }
        );

        builder.HasIndex(item => new
            {
                item.CreatedById, item.Type, item.CreatedOn
            }
        );

        // The (BatchId, ParentId, ...) indexes list one parent's children within a batch, ordered
        // or filtered by a further column.
        builder.HasIndex(item => new
            {
                item.BatchId, item.ParentId, item.CreatedOn
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.ParentId, item.Name
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.ParentId, item.TransferStatus
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.ParentId, item.Direction
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.ParentId, item.Size
            }
        );

        // Self-reference: deleting an item deletes its Children, and theirs in turn, so the whole
        // subtree below it goes.
        builder.HasOne(f => f.Parent)
            .WithMany(f => f.Children)
            .HasForeignKey(f => f.ParentId)
            .OnDelete(DeleteBehavior.Cascade);

        // The (BatchId, Type, ...) indexes filter one batch's items of one Type by a status or by
        // Name.
        builder.HasIndex(item => new
            {
                item.BatchId, item.Type, item.PrepareStatus
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.Type, item.TransferStatus
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.Type, item.VerificationStatus
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.Type, item.TransferStatus, item.CanRetry
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.Type, item.TransferStatus, item.IsVerificationFailed
            }
        );

        builder.HasIndex(item => new
            {
                item.BatchId, item.Type, item.Name
            }
        );

        // Finds a user's items by WatchFileId.
        builder.HasIndex(item => new
            {
                item.WatchFileId, item.CreatedById
            }
        );

        builder.HasIndex(item => new
            {
                item.CreatedById, item.CiId, item.CreatedOn
            }
        );
    }
}
