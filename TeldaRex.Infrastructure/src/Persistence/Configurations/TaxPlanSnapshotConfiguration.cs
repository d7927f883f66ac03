/*
 * Indexes TaxPlanSnapshot by household, tax year, member and month. The index is not unique, so
 * the database does not block two snapshots for one month.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class TaxPlanSnapshotConfiguration : IEntityTypeConfiguration<TaxPlanSnapshot>
{
    public void Configure(EntityTypeBuilder<TaxPlanSnapshot> builder)
    {
        builder.HasIndex(t => new { t.HouseholdId, t.TaxYearStart, t.MemberId, t.Month });
    }
}
