/*
 * Maps a Property as a one-to-one extension of a ManualAsset, with length caps on its address and
 * project fields and a household/status index for listing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class PropertyConfiguration : IEntityTypeConfiguration<Property>
{
    public void Configure(EntityTypeBuilder<Property> builder)
    {
        builder.Property(p => p.Name).HasMaxLength(256);
        builder.Property(p => p.AddressLine).HasMaxLength(512);
        builder.Property(p => p.City).HasMaxLength(128);
        builder.Property(p => p.State).HasMaxLength(128);
        builder.Property(p => p.PinCode).HasMaxLength(16);
        builder.Property(p => p.Builder).HasMaxLength(256);
        builder.Property(p => p.ProjectName).HasMaxLength(256);
        builder.Property(p => p.UnitNumber).HasMaxLength(64);
        builder.Property(p => p.ReraNumber).HasMaxLength(64);
        // Ownership shares are stored as a single JSON string, so the 2048 cap limits the whole
        // serialized payload.
        builder.Property(p => p.OwnershipSharesJson).HasMaxLength(2048);
        builder.Property(p => p.Notes).HasMaxLength(2048);

        builder.HasIndex(p => new { p.HouseholdId, p.Status });
        // One PROPERTY per ManualAsset — a unique FK.
        builder.HasIndex(p => p.ManualAssetId).IsUnique();

        // Deleting the ManualAsset deletes its Property, which then cascades on to that property's
        // demands, cost lines and payment plans.
        builder.HasOne(p => p.ManualAsset).WithOne()
            .HasForeignKey<Property>(p => p.ManualAssetId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
