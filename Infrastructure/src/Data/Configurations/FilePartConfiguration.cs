/*
 * Maps FilePart for EF Core. Each part belongs to both a batch and a batch item and is listed in
 * the item's CompletedParts. It is deleted when either its batch or its item is deleted.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class FilePartConfiguration : IEntityTypeConfiguration<FilePart>
{
    public void Configure(EntityTypeBuilder<FilePart> builder)
    {
        // Each part number is stored once per item: part 3 of item 7 in batch 1 can't be inserted
        // twice.
        builder.HasIndex(part => new
            {
                part.BatchId, part.BatchItemId, part.PartNumber
            }
        ).IsUnique();

        builder.HasOne(part => part.Batch)
            .WithMany()
            .HasForeignKey(part => part.BatchId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(part => part.BatchItem)
            .WithMany(item => item.CompletedParts)
            .HasForeignKey(part => part.BatchItemId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
