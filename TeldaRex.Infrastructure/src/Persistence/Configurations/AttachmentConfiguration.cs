/*
 * Sets EF Core column lengths for Attachment and adds two indexes over its owner pair: one for
 * listing an owner's attachments, one that stops a file being attached twice to the same owner.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

public sealed class AttachmentConfiguration : IEntityTypeConfiguration<Attachment>
{
    public void Configure(EntityTypeBuilder<Attachment> builder)
    {
        builder.Property(a => a.FileName).HasMaxLength(512);
        // Sixty-four characters is the length of a SHA-256 hash written in hex.
        builder.Property(a => a.FileSha256).HasMaxLength(64);
        builder.Property(a => a.ContentType).HasMaxLength(128);
        builder.Property(a => a.CloudBlobName).HasMaxLength(128);
        builder.Property(a => a.Notes).HasMaxLength(1024);

        builder.HasIndex(a => new { a.OwnerKind, a.OwnerId });
        // This index is unique across all four columns, so the same hash can still attach to
        // another owner or another household.
        builder.HasIndex(a => new { a.HouseholdId, a.OwnerKind, a.OwnerId, a.FileSha256 })
               .IsUnique();
    }
}
