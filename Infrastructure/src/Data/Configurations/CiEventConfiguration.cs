/*
 * Maps CiEvent for EF Core. Each event points to a watch directory, a source and a target
 * directory, and a watch file, each with its own delete rule. CiEventId is kept unique.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class CiEventConfiguration : IEntityTypeConfiguration<CiEvent>
{
    public void Configure(EntityTypeBuilder<CiEvent> builder)
    {
        // Relationships - note the direction of relationships
        builder.HasOne(e => e.WatchDirectory)
            .WithMany()
            .HasForeignKey(e => e.WatchDirectoryId)
            .OnDelete(DeleteBehavior.Cascade);

        // With NoAction the database does not cascade. Deleting a directory still named as an
        // event's target or source fails the foreign-key check until those events are dealt with
        // first.
        builder.HasOne(e => e.TargetWatchDirectory)
            .WithMany()
            .HasForeignKey(e => e.TargetWatchDirectoryId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasOne(e => e.SourceWatchDirectory)
            .WithMany()
            .HasForeignKey(e => e.SourceWatchDirectoryId)
            .OnDelete(DeleteBehavior.NoAction);

        // SetNull: when the watch file is deleted, the event stays and its WatchFileId is cleared.
        builder.HasOne(e => e.WatchFile)
            .WithMany()
            .HasForeignKey(e => e.WatchFileId)
            .OnDelete(DeleteBehavior.SetNull);

        // A second event with an already stored CiEventId is rejected by the database.
        builder.HasIndex(e => e.CiEventId)
            .IsUnique();

        builder.HasIndex(e => new
            {
                e.Status, e.CreatedOn
            }
        );
    }
}
