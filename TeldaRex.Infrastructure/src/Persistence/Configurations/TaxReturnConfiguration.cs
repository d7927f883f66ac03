using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class TaxReturnConfiguration : IEntityTypeConfiguration<TaxReturn>
{
    public void Configure(EntityTypeBuilder<TaxReturn> builder)
    {
        builder.Property(t => t.AssesseeName).HasMaxLength(128);
        builder.Property(t => t.Pan).HasMaxLength(16);
        builder.Property(t => t.AckNumber).HasMaxLength(32);
        builder.Property(t => t.SourceSha256).HasMaxLength(64);

        // A PDF imports once, whoever imports it.
        builder.HasIndex(t => t.SourceSha256).IsUnique();

        // At most one filed return per member per assessment year.
        builder.HasIndex(t => new { t.HouseholdId, t.AssessmentYearStart, t.MemberId }).IsUnique();

        // Derived from AssessmentYearStart — never stored; the DB computes neither.
        builder.Ignore(t => t.AssessmentYearEnd);
        builder.Ignore(t => t.FinancialYearStart);
        builder.Ignore(t => t.AssessmentYearLabel);
        builder.Ignore(t => t.FinancialYearLabel);

        // Deduction lines belong to one return and are deleted with it.
        builder.HasMany(t => t.Deductions)
            .WithOne(d => d.TaxReturn)
            .HasForeignKey(d => d.TaxReturnId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
