/*
 * Limits Section to 24 characters and indexes deduction lines by the tax return they belong to.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class TaxDeductionLineConfiguration : IEntityTypeConfiguration<TaxDeductionLine>
{
    public void Configure(EntityTypeBuilder<TaxDeductionLine> builder)
    {
        builder.Property(d => d.Section).HasMaxLength(24);

        // Serves loading one return's lines. The cascading relationship itself is declared on the
        // TaxReturn side.
        builder.HasIndex(d => d.TaxReturnId);
    }
}
