using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class TaxTreatmentConfiguration : IEntityTypeConfiguration<TaxTreatment>
{
    public void Configure(EntityTypeBuilder<TaxTreatment> builder)
    {
        builder.Property(t => t.Section).HasMaxLength(16);
        builder.Property(t => t.Note).HasMaxLength(512);

        // Add-tax-flag looks up a transaction's/sell-trade's treatment; roll-forward
        // scans a year's treatments; re-materialise looks a fund scheme's trades up across years.
        // The "Unclassified" lens is a Contains over Note by household.
        builder.HasIndex(t => new { t.HouseholdId, t.TransactionId });
        // Each index leads with HouseholdId so every lookup stays inside one household.
        builder.HasIndex(t => new { t.HouseholdId, t.SecurityTransactionId });
        builder.HasIndex(t => new { t.HouseholdId, t.SecurityId });
    }
}
