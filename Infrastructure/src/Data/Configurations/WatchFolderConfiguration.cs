/*
 * Maps WatchFolder for EF Core. A folder points to its root WatchDirectory through
 * RootDirectoryId, and deleting that root directory deletes the folder. Its indexes serve listings
 * by user, status, direction, path, and CI space or root folder.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class WatchFolderConfiguration : IEntityTypeConfiguration<WatchFolder>
{
    public void Configure(EntityTypeBuilder<WatchFolder> builder)
    {
        // Configure the root directory relationship (one-to-one, WatchFolder holds the foreign key)
        builder.HasOne(wf => wf.RootDirectory)
            .WithOne()
            .HasForeignKey<WatchFolder>(wd => wd.RootDirectoryId)
            .OnDelete(DeleteBehavior.Cascade);


        builder.HasIndex(wf => new
            {
                wf.CreatedById, wf.Status, wf.Direction, wf.CreatedOn
            }
        );

        // Spans all users: finds the folders of one direction and status with a given NeedsRescan
        // value, oldest first.
        builder.HasIndex(wf => new
            {
                wf.Direction, wf.Status, wf.NeedsRescan, wf.CreatedOn
            }
        );

        // The index is not unique, so the same Path may be stored for both directions.
        builder.HasIndex(wf => new
            {
                wf.Path, wf.Direction
            }
        );

        // Lists folders of one direction and status within a CiSpaceId, ordered next by
        // LastEventCaptureTime.
        builder.HasIndex(wf => new
            {
                wf.Direction, wf.Status, wf.CiSpaceId, wf.LastEventCaptureTime, wf.CreatedOn
            }
        );

        builder.HasIndex(wf => new
            {
                wf.CiRootFolderId
            }
        );
    }
}
