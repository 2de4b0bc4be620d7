/*
 * Maps WatchFile for EF Core. Each file belongs to a watch directory and appears in that
 * directory's WatchFiles. A path is unique within its directory, and further indexes serve sync
 * and CI lookups.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class WatchFileConfiguration : IEntityTypeConfiguration<WatchFile>
{
    public void Configure(EntityTypeBuilder<WatchFile> builder)
    {
        builder.HasOne(wf => wf.WatchDirectory)
            .WithMany(wd => wd.WatchFiles)
            .HasForeignKey(wf => wf.WatchDirectoryId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(wf => new
            {
                wf.WatchDirectoryId, wf.Size, wf.CreatedOn, wf.SyncStatus
            }
        );

        // A second file with the same WatchDirectoryId and Path is rejected, though the same path
        // under another directory is allowed.
        builder.HasIndex(wf => new
            {
                wf.WatchDirectoryId, wf.Path
            }
        ).IsUnique();

        builder.HasIndex(wf => new
            {
                wf.CreatedById, wf.CiFolderId, wf.Path, wf.Size, wf.CreatedOn, wf.SyncStatus
            }
        );

        // Finds the local file record for a given CiAssetId.
        builder.HasIndex(wf => new
            {
                wf.CiAssetId
            }
        );
    }
}
