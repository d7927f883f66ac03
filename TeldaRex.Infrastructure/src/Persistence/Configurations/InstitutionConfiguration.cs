using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

/// <summary>
/// Sets column lengths for Institution and makes Code a unique lookup key.
/// </summary>
public sealed class InstitutionConfiguration : IEntityTypeConfiguration<Institution>
{
    public void Configure(EntityTypeBuilder<Institution> builder)
    {
        builder.Property(i => i.Code).HasMaxLength(64);
        builder.Property(i => i.DisplayName).HasMaxLength(128);
        builder.Property(i => i.Country).HasMaxLength(2);

        // The database refuses a second institution with a Code that already exists.
        builder.HasIndex(i => i.Code).IsUnique();
    }
}
