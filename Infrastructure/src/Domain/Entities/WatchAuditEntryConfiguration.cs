/*
 * Maps WatchAuditEntry so that each entry references one WatchFolder through WatchFolderId, with
 * no collection on the folder side, and deleting a folder cascades to its entries. It also adds
 * one composite index over six columns, led by WatchFolderId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Domain.Entities;

public class WatchAuditEntryConfiguration : IEntityTypeConfiguration<WatchAuditEntry>
{
    public void Configure(EntityTypeBuilder<WatchAuditEntry> builder)
    {
        // Set up the relationship with the WatchFolder entity
        builder.HasOne(e => e.WatchFolder)
           .WithMany()
           .HasForeignKey(e => e.WatchFolderId)
           .OnDelete(DeleteBehavior.Cascade);

        // Configure indexes for common query patterns
        builder.HasIndex(e => new
        {
            e.WatchFolderId,
            e.ResourcePath,
            e.PreviousResourcePath,
            e.CiId,
            e.Category,
            e.CreatedOn
        });
    }
}
