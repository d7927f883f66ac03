/*
 * Sets the Label and Section lengths for TaxAdjustment and indexes its rows by household and tax
 * year.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class TaxAdjustmentConfiguration : IEntityTypeConfiguration<TaxAdjustment>
{
    public void Configure(EntityTypeBuilder<TaxAdjustment> builder)
    {
        builder.Property(t => t.Label).HasMaxLength(128);
        builder.Property(t => t.Section).HasMaxLength(16);

        // This index is not unique, so a household may hold several adjustments in one tax year.
        builder.HasIndex(t => new { t.HouseholdId, t.TaxYearStart });
    }
}
