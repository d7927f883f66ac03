/*
 * Searches the current household's transactions using arguments read from a JSON element. Date and
 * direction filters run in the database. Text, account, category and amount filters then narrow
 * the loaded rows in memory. The result, returned as JSON, holds totals, a monthly average, the
 * biggest outflow and the latest 15 rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

/// <summary>The assistant's read tools — read-only queries the model can ask for.</summary>
public sealed partial class AssistantTools
{
    public async Task<string> SearchTransactionsAsync(IServiceProvider sp, JsonElement a)
    {
        var db = sp.GetRequiredService<ITeldaRexDbContext>();
        // AsNoTracking fits because the rows are only read, and the household filter keeps results
        // to the current household.
        var q = db.Transactions.AsNoTracking().Where(t => t.HouseholdId == Hh);

        DateOnly? from, to;
        if ((from = Date(a, "from")) is { } f)
         q = q.Where(t => t.PostedDate >= f);
        if ((to = Date(a, "to")) is { } to1)
         q = q.Where(t => t.PostedDate <= to1);

        // Direction is lowercased, so "OUT" works too; any value other than "out" or "in" adds no
        // sign filter.
        var direction = (Str(a, "direction") ?? "both").ToLowerInvariant();

        string? cat, text;
        decimal? min, max;
        if (direction == "out")
         q = q.Where(t => t.Amount < 0);
        if (direction == "in")
         q = q.Where(t => t.Amount > 0);

        // The database query runs here; every filter after this point works on the loaded list.
        var rows = await q
         .Select(t => new { t.PostedDate, t.Amount, t.Description, t.Notes,
          t.Type, Account = t.Account != null ? t.Account.Name : "", Category = t.Category != null ? t.Category.Name : null })
         .ToListAsync().ConfigureAwait(false);

        if ((text = Str(a, "text")) is { Length: > 0 })
        {
         var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
         // Every word must appear, case-insensitively, in the description or the notes; for
         // "coffee shop", each word may come from either field.
         rows = [.. rows.Where(r => words.All(w => r.Description.Contains(w, StringComparison.OrdinalIgnoreCase) || (r.Notes?.Contains(w, StringComparison.OrdinalIgnoreCase) ?? false)))];
        }
        if (Str(a, "account") is { Length: > 0 } acct)
        {
         var (_, names) = await NamesAsync(db).ConfigureAwait(false);

         var match = Pick(names, x => x, acct);

         // An unknown account returns an error listing the known names instead of an empty result.
         if (match is null)
          return Out(new { error = $"There is no account '{acct}'.", you_have = names });

         rows = [.. rows.Where(r => r.Account == match)];
        }
        if ((cat = Str(a, "category")) is { Length: > 0 })
         rows = [.. rows.Where(r => r.Category is not null && Same(r.Category, cat))];
        // Min and max compare absolute amounts, so a min of 50 keeps both -60 and +60.
        if ((min = Num(a, "min_amount")) is { } minv)
         rows = [.. rows.Where(r => Math.Abs(r.Amount) >= minv)];
        if ((max = Num(a, "max_amount")) is { } maxv)
         rows = [.. rows.Where(r => Math.Abs(r.Amount) <= maxv)];

        var outflow = rows.Where(r => r.Amount < 0).Sum(r => -r.Amount);

        var inflow = rows.Where(r => r.Amount > 0).Sum(r => r.Amount);

        // Without "from", the period starts at the earliest matched row, or today if nothing
        // matched.
        DateOnly fromDate = Date(a, "from") ?? (rows.Count > 0 ? rows.Min(r => r.PostedDate) : Today);

        var toDate = Date(a, "to") ?? Today;

        var months = MonthsSpanned(fromDate, toDate);

        // Outflows are negative, so ascending order puts -120 before -30 and picks the largest.
        var biggest = rows.Where(r => r.Amount < 0).OrderBy(r => r.Amount).FirstOrDefault();

        // The totals and averages cover every matched row, but only 15 rows are listed.
        return Out(new
        {
         count = rows.Count,
         total_out = R(outflow),
         total_in = R(inflow),
         months,
         avg_out_per_month = R(outflow / months),
         avg_out_per_transaction = rows.Count(r => r.Amount < 0) > 0 ? R(outflow / rows.Count(r => r.Amount < 0)) : 0m,
         biggest = biggest is null ? null : new { date = biggest.PostedDate, description = biggest.Description, amount = R(-biggest.Amount) },
         transactions = rows.OrderByDescending(r => r.PostedDate).Take(15).Select(r => new { date = r.PostedDate, description = r.Description, amount = R(r.Amount), account = r.Account, category = r.Category, notes = r.Notes }),
         note = rows.Count > 15 ? $"Showing the latest 15 of {rows.Count}; the totals cover all of them." : null
        });
    }
}
