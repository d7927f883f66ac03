/*
 * Maps ScheduledTransaction with text limits, an index for a household's due list, and foreign
 * keys to account, category, insurance policy, loan and property. Deleting the account deletes its
 * schedules. Deleting any of the other four linked rows only clears that key on the schedule.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class ScheduledTransactionConfiguration : IEntityTypeConfiguration<ScheduledTransaction>
{
    public void Configure(EntityTypeBuilder<ScheduledTransaction> builder)
    {
        builder.Property(s => s.Description).HasMaxLength(512);
        builder.Property(s => s.Notes).HasMaxLength(512);

        // The Today screen's query — due/overdue, pending, for a household.
        builder.HasIndex(s => new { s.HouseholdId, s.Status, s.DueDate });

        // Cascade: a schedule cannot outlive its account, so deleting the account deletes every
        // scheduled transaction that points at it.
        builder.HasOne(s => s.Account)
            .WithMany()
            .HasForeignKey(s => s.AccountId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(s => s.Category)
            .WithMany()
            .HasForeignKey(s => s.CategoryId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasIndex(s => s.InsurancePolicyId);
        builder.HasOne(s => s.InsurancePolicy)
            .WithMany()
            .HasForeignKey(s => s.InsurancePolicyId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasIndex(s => s.LoanId);
        // The schedule has no Loan navigation, so the generic HasOne<Loan>() ties the relationship
        // through LoanId alone. Property below follows the same pattern.
        builder.HasOne<Loan>()
            .WithMany()
            .HasForeignKey(s => s.LoanId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasIndex(s => s.PropertyId);
        builder.HasOne<Property>()
            .WithMany()
            .HasForeignKey(s => s.PropertyId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
