/*
 * Maps builder demands and property cost lines onto their tables: column length caps, one
 * composite lookup index each, and the delete rules tying them to a Property, an optional
 * milestone or loan, and their Funding rows. Both types hang off Property with cascade, so
 * deleting a Property removes its demands and cost lines, and those deletes carry on into each
 * one's Funding collection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class BuilderDemandConfiguration : IEntityTypeConfiguration<BuilderDemand>
{
    public void Configure(EntityTypeBuilder<BuilderDemand> builder)
    {
        builder.Property(d => d.Reference).HasMaxLength(128);
        builder.Property(d => d.Notes).HasMaxLength(2048);

        // Derived sum — never persisted.
        builder.Ignore(d => d.Total);

        // The composite index serves lookups of one property's demands by due date, and its
        // leading PropertyId column also covers plain per-property queries.
        builder.HasIndex(d => new { d.PropertyId, d.DueDate });

        builder.HasOne(d => d.Property).WithMany()
            .HasForeignKey(d => d.PropertyId)
            .OnDelete(DeleteBehavior.Cascade);
        // Optional milestone link.
        builder.HasOne(d => d.Milestone).WithMany()
            .HasForeignKey(d => d.MilestoneId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.HasMany(d => d.Funding).WithOne(f => f.Demand)
            .HasForeignKey(f => f.DemandId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public sealed class PropertyCostLineConfiguration : IEntityTypeConfiguration<PropertyCostLine>
{
    public void Configure(EntityTypeBuilder<PropertyCostLine> builder)
    {
        builder.Property(c => c.Description).HasMaxLength(256);
        builder.Property(c => c.Vendor).HasMaxLength(256);
        builder.Property(c => c.Notes).HasMaxLength(2048);

        // Same pattern as demands, keyed by Kind instead of date, so one property's cost lines of
        // a given kind can be found through the index.
        builder.HasIndex(c => new { c.PropertyId, c.Kind });

        builder.HasOne(c => c.Property).WithMany()
            .HasForeignKey(c => c.PropertyId)
            .OnDelete(DeleteBehavior.Cascade);
        // Optional source Loan.
        builder.HasOne(c => c.Loan).WithMany()
            .HasForeignKey(c => c.LoanId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.HasMany(c => c.Funding).WithOne(f => f.CostLine)
            .HasForeignKey(f => f.CostLineId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
