/*
 * Configures the notification table's column caps and its two indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Infrastructure.Persistence.Configurations;

/// <summary>
/// The Notification inbox table — dedup unique index +
/// (householdId, status, fireAt) read index.
/// </summary>
public sealed class NotificationConfiguration : IEntityTypeConfiguration<Notification>
{
    public void Configure(EntityTypeBuilder<Notification> builder)
    {
        builder.Property(n => n.Title).HasMaxLength(128);
        builder.Property(n => n.Body).HasMaxLength(512);
        builder.Property(n => n.Route).HasMaxLength(256);
        builder.Property(n => n.DedupKey).HasMaxLength(128);

        // A second notification with the same household and DedupKey fails on save with a
        // unique-key violation, so code that raises the same alert again has to expect or avoid
        // that failure.
        builder.HasIndex(n => new { n.HouseholdId, n.DedupKey }).IsUnique();
        builder.HasIndex(n => new { n.HouseholdId, n.Status, n.FireAtUtc });
    }
}
