/*
 * Declares, for the EF Core model, that AppConfiguration references one User through its
 * CurrentUser navigation.
 */
using Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Infrastructure.Data.Configurations;
public class AppConfigurationConfiguration : IEntityTypeConfiguration<AppConfiguration>
{
    public void Configure(EntityTypeBuilder<AppConfiguration> builder)
    {

    // No inverse navigation or foreign key is named here, so EF Core fills those in by its
    // conventions.
    builder.HasOne<User>(appConfig => appConfig.CurrentUser);

        
    }
}
