/*
 * Base for persisted entities: each new instance takes its Id from Uuid7.NewId(), while the
 * timestamps and Version are left for callers to set.
 */
namespace TeldaRex.Domain.Common;

public abstract class BaseEntity
{
    public Guid Id { get; set; } = Uuid7.NewId();
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset ModifiedUtc { get; set; }
    public DateTimeOffset? DeletedUtc { get; set; }
    public long Version { get; set; }
}
