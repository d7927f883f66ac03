/*
 * Sets up loans and their surrounding rows: the loan itself, its terms record, saved offers and
 * dated event rows. A Loan is tied one-to-one to a liability Account and owns its LoanTerms.
 * Deleting the Account removes the Loan, which in turn removes its Terms and every LoanEventRow
 * for it. Links to a collateral Property, a lender Institution or a Demand are optional, and
 * deleting the target only clears the foreign key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class LoanConfiguration : IEntityTypeConfiguration<Loan>
{
    public void Configure(EntityTypeBuilder<Loan> builder)
    {
        builder.Property(l => l.Name).HasMaxLength(256);
        builder.Property(l => l.MaskedAccountNumber).HasMaxLength(64);
        builder.Property(l => l.Currency).HasMaxLength(3);
        builder.Property(l => l.BorrowerSharesJson).HasMaxLength(2048);
        builder.Property(l => l.Notes).HasMaxLength(2048);

        // Supports listing a household's loans filtered by status.
        builder.HasIndex(l => new { l.HouseholdId, l.Status });
        // One LOAN per linked liability Account.
        builder.HasIndex(l => l.AccountId).IsUnique();

        // Account link cascades — deleting the Account deletes the LOAN (the
        // LoanTerms child follows the Loan's own cascade below).
        builder.HasOne(l => l.Account).WithOne()
            .HasForeignKey<Loan>(l => l.AccountId)
            .OnDelete(DeleteBehavior.Cascade);
        // Collateral Property is nullable — SetNull on delete.
        builder.HasOne(l => l.Property).WithMany(p => p.Loans)
            .HasForeignKey(l => l.PropertyId)
            .OnDelete(DeleteBehavior.SetNull);
        // Optional primary lender link only.
        builder.HasOne(l => l.Institution).WithMany()
            .HasForeignKey(l => l.InstitutionId)
            .OnDelete(DeleteBehavior.SetNull);
        // One-to-one with the foreign key on LoanTerms, so a Loan can exist without terms but a
        // terms row cannot exist without its Loan.
        builder.HasOne(l => l.Terms).WithOne(t => t.Loan)
            .HasForeignKey<LoanTerms>(t => t.LoanId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public sealed class LoanTermsConfiguration : IEntityTypeConfiguration<LoanTerms>
{
    public void Configure(EntityTypeBuilder<LoanTerms> builder)
    {
        builder.Property(t => t.Benchmark).HasMaxLength(64);
        builder.Property(t => t.PreEmiTerms).HasMaxLength(2048);
        builder.Property(t => t.DocumentsHeldByLender).HasMaxLength(2048);
        builder.Property(t => t.LienDetails).HasMaxLength(2048);
        builder.Property(t => t.Notes).HasMaxLength(2048);
        // Restates the uniqueness the one-to-one mapping implies, so the database rejects a second
        // terms row for the same loan.
        builder.HasIndex(t => t.LoanId).IsUnique();
    }
}

public sealed class LoanOfferConfiguration : IEntityTypeConfiguration<LoanOffer>
{
    public void Configure(EntityTypeBuilder<LoanOffer> builder)
    {
        builder.Property(o => o.Name).HasMaxLength(256);
        builder.Property(o => o.Benchmark).HasMaxLength(64);
        builder.Property(o => o.Notes).HasMaxLength(2048);

        // Offers are indexed only per household, and their Property and Institution links are
        // cleared rather than deleted along with their targets.
        builder.HasIndex(o => o.HouseholdId);
        builder.HasOne(o => o.Property).WithMany()
            .HasForeignKey(o => o.PropertyId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(o => o.Institution).WithMany()
            .HasForeignKey(o => o.InstitutionId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}

public sealed class LoanEventRowConfiguration : IEntityTypeConfiguration<LoanEventRow>
{
    public void Configure(EntityTypeBuilder<LoanEventRow> builder)
    {
        // Overrides the default table name so these rows are stored in LoanEvents.
        builder.ToTable("LoanEvents");
        builder.Property(e => e.Note).HasMaxLength(1024);

        // The composite index lets a loan's event history be read in date order or by date range.
        builder.HasIndex(e => new { e.LoanId, e.Date });

        builder.HasOne(e => e.Loan).WithMany()
            .HasForeignKey(e => e.LoanId)
            .OnDelete(DeleteBehavior.Cascade);
        // DemandId nullable — SetNull on delete.
        builder.HasOne(e => e.Demand).WithMany()
            .HasForeignKey(e => e.DemandId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
