using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class StatementImportConfiguration : IEntityTypeConfiguration<StatementImport>
{
    public void Configure(EntityTypeBuilder<StatementImport> builder)
    {
        builder.Property(s => s.SourceFileName).HasMaxLength(512);
        builder.Property(s => s.FileSha256).HasMaxLength(64);
        builder.Property(s => s.InstitutionCode).HasMaxLength(64);
        builder.Property(s => s.UnlockPattern).HasMaxLength(128);

        // One row per file hash in each household, so the same statement file is refused a
        // second time in the household that imported it.
        builder.HasIndex(s => new { s.HouseholdId, s.FileSha256 }).IsUnique();

        // Deleting the account keeps the import record with AccountId cleared, so the hash still
        // blocks re-importing the file.
        builder.HasOne(s => s.Account)
            .WithMany()
            .HasForeignKey(s => s.AccountId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
