using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class GrantVestConfiguration : IEntityTypeConfiguration<GrantVest>
{
    public void Configure(EntityTypeBuilder<GrantVest> builder)
    {
        // Lists a grant's vests in date order.
        builder.HasIndex(v => new { v.GrantId, v.VestDate });
        // Reconciliation lookup — a grant's RSU lapse vest is found via its SecurityTransactionId.
        builder.HasIndex(v => v.SecurityTransactionId);
    }
}
