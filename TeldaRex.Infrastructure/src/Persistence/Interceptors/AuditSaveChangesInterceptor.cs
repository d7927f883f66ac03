using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using TeldaRex.Domain.Common;

namespace TeldaRex.Infrastructure.Persistence.Interceptors;

/// <summary>
/// Stamps every saved <see cref="BaseEntity"/>: a new row gets CreatedUtc and ModifiedUtc and
/// Version 1; a changed row gets a fresh ModifiedUtc and the next Version. Sync compares rows by
/// ModifiedUtc, then Version, so both must move on every write.
/// </summary>
public sealed class AuditSaveChangesInterceptor(TimeProvider clock) : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private void Stamp(DbContext? context)
    {
        if (context is null) return;
        var now = clock.GetUtcNow();
        foreach (var entry in context.ChangeTracker.Entries<BaseEntity>())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    if (entry.Entity.CreatedUtc == default) entry.Entity.CreatedUtc = now;
                    entry.Entity.ModifiedUtc = now;
                    entry.Entity.Version = Math.Max(1, entry.Entity.Version);
                    break;
                case EntityState.Modified:
                    entry.Entity.ModifiedUtc = now;
                    entry.Entity.Version++;
                    break;
            }
        }
    }
}
