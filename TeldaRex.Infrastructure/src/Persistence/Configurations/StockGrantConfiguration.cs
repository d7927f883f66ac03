/*
 * Maps StockGrant with text limits and an index by household and account. Two cascading
 * relationships mean that removing an account removes its grants, and removing a grant removes its
 * vests.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class StockGrantConfiguration : IEntityTypeConfiguration<StockGrant>
{
    public void Configure(EntityTypeBuilder<StockGrant> builder)
    {
        builder.Property(g => g.Symbol).HasMaxLength(32);
        builder.Property(g => g.CompanyName).HasMaxLength(256);
        builder.Property(g => g.GrantNumber).HasMaxLength(64);
        builder.Property(g => g.Currency).HasMaxLength(3);
        builder.Property(g => g.Notes).HasMaxLength(2048);

        builder.HasIndex(g => new { g.HouseholdId, g.AccountId });

        builder.HasOne(g => g.Account)
            .WithMany()
            .HasForeignKey(g => g.AccountId)
            .OnDelete(DeleteBehavior.Cascade);

        // Together with the account cascade above, deleting an account removes its grants and then
        // every GrantVest row under those grants.
        builder.HasMany(g => g.Vests)
            .WithOne(v => v.Grant)
            .HasForeignKey(v => v.GrantId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
