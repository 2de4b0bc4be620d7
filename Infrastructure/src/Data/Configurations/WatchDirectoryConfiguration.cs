/*
 * Maps WatchDirectory for EF Core as a tree. Each directory belongs to a watch folder and links to
 * a parent through ParentWatchDirectoryId. Its indexes serve lookups by folder, by rescan need and
 * by CiFolderId.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class WatchDirectoryConfiguration : IEntityTypeConfiguration<WatchDirectory>
{
    public void Configure(EntityTypeBuilder<WatchDirectory> builder)
    {
        builder.HasOne(wd => wd.WatchFolder)
            .WithMany()
            .HasForeignKey(wd => wd.WatchFolderId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a directory deletes its SubDirectories and everything below them, including
        // their WatchFiles through the cascade in WatchFileConfiguration.
        builder.HasOne(wd => wd.ParentWatchDirectory)
            .WithMany(wd => wd.SubDirectories)
            .HasForeignKey(wd => wd.ParentWatchDirectoryId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(wd => new
            {
                wd.WatchFolderId, wd.ParentWatchDirectoryId, wd.Size, wd.FileCount, wd.FolderCount,
                wd.CreatedOn, wd.SyncStatus
            }
        );

        // Finds the directories in a folder with a given NeedsRescan value, in CreatedOn order.
        builder.HasIndex(wd => new
            {
                wd.WatchFolderId, wd.NeedsRescan, wd.CreatedOn
            }
        );

        builder.HasIndex(wd => new
            {
                wd.CreatedById, wd.CiFolderId, wd.ParentWatchDirectoryId
            }
        );

        builder.HasIndex(wd => new
            {
                wd.CiFolderId
            }
        );
    }
}
