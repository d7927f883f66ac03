/*
 * Maps manually tracked assets, their transactions and their valuation snapshots. Transactions and
 * snapshots cascade from their ManualAsset, while a snapshot may instead belong to an Account. A
 * check constraint forces each snapshot to have exactly one of these two owners.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class ManualAssetConfiguration : IEntityTypeConfiguration<ManualAsset>
{
    public void Configure(EntityTypeBuilder<ManualAsset> builder)
    {
        builder.Property(a => a.Name).HasMaxLength(128);
        builder.Property(a => a.Currency).HasMaxLength(3);
        builder.Property(a => a.IconKey).HasMaxLength(64);

        // Deleting the member leaves the asset in place with no member.
        builder.HasOne(a => a.Member).WithMany()
            .HasForeignKey(a => a.MemberId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}

public sealed class ManualAssetTransactionConfiguration : IEntityTypeConfiguration<ManualAssetTransaction>
{
    public void Configure(EntityTypeBuilder<ManualAssetTransaction> builder)
    {
        builder.Property(t => t.Note).HasMaxLength(256);

        builder.HasIndex(t => new { t.ManualAssetId, t.Date });
        // The second index serves household-wide transaction lists by date across all assets.
        builder.HasIndex(t => new { t.HouseholdId, t.Date });

        builder.HasOne(t => t.ManualAsset).WithMany()
            .HasForeignKey(t => t.ManualAssetId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public sealed class ValuationSnapshotConfiguration : IEntityTypeConfiguration<ValuationSnapshot>
{
    public void Configure(EntityTypeBuilder<ValuationSnapshot> builder)
    {
        builder.Property(v => v.Currency).HasMaxLength(3);

        builder.HasIndex(v => new { v.ManualAssetId, v.AsOfDate });
        builder.HasIndex(v => new { v.AccountId, v.AsOfDate });

        builder.HasOne(v => v.ManualAsset).WithMany()
            .HasForeignKey(v => v.ManualAssetId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(v => v.Account).WithMany()
            .HasForeignKey(v => v.AccountId)
            .OnDelete(DeleteBehavior.Cascade);

        // Exactly one owner — (ManualAssetId IS NULL) <> (AccountId IS NULL).
        builder.ToTable(t => t.HasCheckConstraint(
            "CK_ValuationSnapshot_OneOwner",
            "(ManualAssetId IS NULL) <> (AccountId IS NULL)"));
    }
}
