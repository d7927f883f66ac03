using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class SavingsGoalConfiguration : IEntityTypeConfiguration<SavingsGoal>
{
    public void Configure(EntityTypeBuilder<SavingsGoal> builder)
    {
        builder.Property(g => g.Name).HasMaxLength(128);
        builder.Property(g => g.IconKey).HasMaxLength(64);

        // Progress and IsComplete are derived from CurrentAmount at access time — the DB never stores
        // the denormalized copy.
        builder.Ignore(g => g.Progress);
        builder.Ignore(g => g.IsComplete);

        // Goals are always listed per household, so this is the only index needed.
        builder.HasIndex(g => g.HouseholdId);
    }
}
