using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

/// <summary>
/// Stores at most one override per merchant key in each household, with length limits on the key
/// and the name.
/// </summary>
public sealed class SubscriptionOverrideConfiguration : IEntityTypeConfiguration<SubscriptionOverride>
{
    public void Configure(EntityTypeBuilder<SubscriptionOverride> builder)
    {
        builder.Property(o => o.MerchantKey).HasMaxLength(256);
        builder.Property(o => o.Name).HasMaxLength(120);

        // The database rejects a second override for the same merchant in the same household,
        // while other households may reuse the key.
        builder.HasIndex(o => new { o.HouseholdId, o.MerchantKey }).IsUnique();
    }
}
