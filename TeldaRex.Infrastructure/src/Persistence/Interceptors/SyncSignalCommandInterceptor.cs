using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;
using TeldaRex.Application.Sync;

namespace TeldaRex.Infrastructure.Persistence.Interceptors;

/// <summary>
/// Tells <see cref="ISyncSignal"/> that local data changed after any command that writes rows
/// (SaveChanges, ExecuteUpdate/ExecuteDelete, raw SQL), so sync knows a push is due. Without a
/// registered signal it does nothing.
/// </summary>
public sealed partial class SyncSignalCommandInterceptor(ISyncSignal? signal = null) : DbCommandInterceptor
{
    public override int NonQueryExecuted(DbCommand command, CommandExecutedEventData eventData, int result)
    {
        Notify(command);
        return result;
    }

    public override ValueTask<int> NonQueryExecutedAsync(DbCommand command, CommandExecutedEventData eventData, int result,
        CancellationToken cancellationToken = default)
    {
        Notify(command);
        return ValueTask.FromResult(result);
    }

    // EF Core's SQLite provider saves with INSERT ... RETURNING, which runs as a reader.
    public override DbDataReader ReaderExecuted(DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    {
        Notify(command);
        return result;
    }

    public override ValueTask<DbDataReader> ReaderExecutedAsync(DbCommand command, CommandExecutedEventData eventData,
        DbDataReader result, CancellationToken cancellationToken = default)
    {
        Notify(command);
        return ValueTask.FromResult(result);
    }

    private void Notify(DbCommand command)
    {
        if (signal is not null && Write().IsMatch(command.CommandText)) signal.NotifyChanged();
    }

    [GeneratedRegex(@"(^|;)\s*(INSERT|UPDATE|DELETE|REPLACE)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Write();
}
