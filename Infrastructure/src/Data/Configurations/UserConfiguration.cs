/*
 * Maps User for EF Core, allowing at most one row per CiUserId; a second insert with the same
 * value fails.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;

public class UserConfiguration : IEntityTypeConfiguration<User>
{
    public void Configure(EntityTypeBuilder<User> builder)
    {
        // Unique constraints
        builder.HasIndex(user => user.CiUserId)
            .IsUnique();
    }
}
