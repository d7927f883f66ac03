using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class TransactionConfiguration : IEntityTypeConfiguration<Transaction>
{
    public void Configure(EntityTypeBuilder<Transaction> builder)
    {
        builder.Property(t => t.Description).HasMaxLength(512);
        // Sized for a 64-character hex hash of the normalised description.
        builder.Property(t => t.NormalizedDescriptionHash).HasMaxLength(64);

        // Duplicate-import guard: the same account, date, amount and description hash is stored
        // once per OccurrenceIndex, so two genuinely identical same-day transactions need distinct
        // indexes, e.g. 0 and 1.
        builder.HasIndex(t => new { t.AccountId, t.PostedDate, t.Amount, t.NormalizedDescriptionHash, t.OccurrenceIndex })
            .IsUnique();

        builder.HasIndex(t => new { t.HouseholdId, t.PostedDate });

        builder.Property(t => t.MerchantKey).HasMaxLength(64);
        // Supports grouping a household's spending by merchant.
        builder.HasIndex(t => new { t.HouseholdId, t.MerchantKey });

        // The loan lens filters by LoanEventId on every statement/anchor read.
        builder.HasIndex(t => t.LoanEventId);

        // Deleting an account that still has transactions is refused — the
        // transaction escape hatches (security-linked / RSU-lapse) run before that refusal, deleting
        // their own transactions first, so this constraint only bites a genuinely-held account.
        builder.HasOne(t => t.Account)
            .WithMany()
            .HasForeignKey(t => t.AccountId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a category leaves its transactions uncategorised rather than deleting them.
        builder.HasOne(t => t.Category)
            .WithMany()
            .HasForeignKey(t => t.CategoryId)
            .OnDelete(DeleteBehavior.SetNull);

        // Deleting a savings goal clears the link but keeps the transaction.
        builder.HasOne<SavingsGoal>()
            .WithMany()
            .HasForeignKey(t => t.SavingsGoalId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
