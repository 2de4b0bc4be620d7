/*
 * Maps LocalFsEvent for EF Core, with one index over Id and its processing fields and a link to a
 * watch folder.
 */
using Microsoft.EntityFrameworkCore;
using Domain.Entities;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class LocalFsEventConfiguration : IEntityTypeConfiguration<LocalFsEvent>
{
    public void Configure(EntityTypeBuilder<LocalFsEvent> builder)
    {
        builder.HasIndex(e => new
            {
                e.Id, e.ProcessStatus, e.AttemptCount, e.NextAttemptOn
            }
        );

        // Deleting a watch folder deletes its local file-system events.
        builder.HasOne(e => e.WatchFolder)
            .WithMany()
            .HasForeignKey(e => e.WatchFolderId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
