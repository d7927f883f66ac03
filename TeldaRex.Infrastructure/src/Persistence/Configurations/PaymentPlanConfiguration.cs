/*
 * Maps payment plans and their ordered milestones. A plan cascades from its Property and
 * milestones cascade from the plan, so deleting a property removes both.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class PaymentPlanConfiguration : IEntityTypeConfiguration<PaymentPlan>
{
    public void Configure(EntityTypeBuilder<PaymentPlan> builder)
    {
        builder.Property(p => p.Name).HasMaxLength(256);
        builder.Property(p => p.Source).HasMaxLength(64);

        builder.HasIndex(p => p.PropertyId);
        builder.HasOne(p => p.Property).WithMany()
            .HasForeignKey(p => p.PropertyId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasMany(p => p.Milestones).WithOne(m => m.Plan)
            .HasForeignKey(m => m.PlanId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public sealed class PlanMilestoneConfiguration : IEntityTypeConfiguration<PlanMilestone>
{
    public void Configure(EntityTypeBuilder<PlanMilestone> builder)
    {
        builder.Property(m => m.Name).HasMaxLength(256);

        // This index serves reading a plan's milestones in sequence, and because it is not unique,
        // two milestones may share an Order value.
        builder.HasIndex(m => new { m.PlanId, m.Order });
    }
}
