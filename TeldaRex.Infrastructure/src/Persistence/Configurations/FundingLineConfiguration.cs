/*
 * Maps FundingLine rows with indexes for per-property lookups by date and lookups by loan event,
 * plus an account link that outlives the account.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class FundingLineConfiguration : IEntityTypeConfiguration<FundingLine>
{
    public void Configure(EntityTypeBuilder<FundingLine> builder)
    {
        builder.Property(f => f.Notes).HasMaxLength(1024);

        // PropertyId leads, so this index serves property-only filters as well as property plus
        // date ranges.
        builder.HasIndex(f => new { f.PropertyId, f.Date });
        builder.HasIndex(f => f.LoanEventId);

        // SetNull keeps the funding line when its account is deleted and clears its AccountId
        // instead.
        builder.HasOne(f => f.Account)
            .WithMany()
            .HasForeignKey(f => f.AccountId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
