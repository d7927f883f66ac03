/*
 * Indexes TaxYearPlan by household, tax year and member. Unlike TaxReturn's index, this one is not
 * unique, so duplicate plans for a member and year are not blocked.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class TaxYearPlanConfiguration : IEntityTypeConfiguration<TaxYearPlan>
{
    public void Configure(EntityTypeBuilder<TaxYearPlan> builder)
    {
        builder.HasIndex(t => new { t.HouseholdId, t.TaxYearStart, t.MemberId });
    }
}
