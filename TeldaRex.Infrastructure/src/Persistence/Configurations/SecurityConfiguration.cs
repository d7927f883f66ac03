/*
 * Sets column lengths for Security and indexes Symbol and Isin so securities can be found by
 * either identifier.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class SecurityConfiguration : IEntityTypeConfiguration<Security>
{
    public void Configure(EntityTypeBuilder<Security> builder)
    {
        builder.Property(s => s.Symbol).HasMaxLength(32);
        builder.Property(s => s.Name).HasMaxLength(256);
        builder.Property(s => s.Isin).HasMaxLength(12);
        builder.Property(s => s.AmfiSchemeCode).HasMaxLength(16);
        builder.Property(s => s.Sector).HasMaxLength(64);
        builder.Property(s => s.Industry).HasMaxLength(96);

        // Neither index is unique, so two securities may share a Symbol or an Isin, and a lookup
        // by either can return several rows.
        builder.HasIndex(s => s.Symbol);
        builder.HasIndex(s => s.Isin);
    }
}
