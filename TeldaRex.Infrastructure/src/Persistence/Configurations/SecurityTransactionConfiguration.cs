/*
 * Maps security trades with a per-account, per-security, trade-date index and restricted deletes
 * on both parents, so an Account or Security cannot be deleted while trades still point at it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class SecurityTransactionConfiguration : IEntityTypeConfiguration<SecurityTransaction>
{
    public void Configure(EntityTypeBuilder<SecurityTransaction> builder)
    {
        builder.Property(t => t.Currency).HasMaxLength(3);
        // Lot identifiers are plain strings of up to 64 characters rather than foreign keys, so
        // nothing in this mapping checks that ClosesLotId names an existing lot.
        builder.Property(t => t.LotId).HasMaxLength(64);
        builder.Property(t => t.ClosesLotId).HasMaxLength(64);

        builder.HasIndex(t => new { t.AccountId, t.SecurityId, t.TradeDate });

        // Account/Security deletes are restricted while transactions exist.
        builder.HasOne(t => t.Account).WithMany()
            .HasForeignKey(t => t.AccountId)
            .OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(t => t.Security).WithMany()
            .HasForeignKey(t => t.SecurityId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
