using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

// The numbers the assistant reports — computed from the ledger, not invented. A model may
// characterize a figure, but it never produces one: every amount below was summed by a query
// against this household, and the tool result says so.
public sealed partial class AssistantTools
{
    private async Task<string> ComputeReporting(JsonElement a, IServiceProvider sp)
    {
        // With no range given, the default runs from the first of the current month through today.
        var from = Date(a, "from") ?? new DateOnly(Today.Year, Today.Month, 1);
        var to = Date(a, "to") ?? Today;
        var group = (Str(a, "group_by") ?? "category").ToLowerInvariant();
        var category = Str(a, "category");

        var db = sp.GetRequiredService<ITeldaRexDbContext>();
        // Only outflows count: negative amounts that aren't transfers, within the household and
        // inclusive of both endpoint dates.
        var q = db.Transactions.AsNoTracking().Where(t =>
            t.HouseholdId == Hh
            && t.PostedDate >= from && t.PostedDate <= to
            && t.Amount < 0
            && t.Type != TransactionType.Transfer);

        var rows = await q.Select(t => new
            {
                t.PostedDate, t.Amount, t.Description, t.MerchantKey,
                Category = t.Category != null ? t.Category.Name : "Uncategorized",
                Account = t.Account != null ? t.Account.Name : "",
            })
            .ToListAsync();

        // Names that exist, so a filter the model invented is rejected rather than matching nothing.
        var (cats, accounts) = await NamesAsync(db);
        // Category existence is checked before filtering, so an unknown name returns the valid
        // list instead of an empty report.
        if (category is not null && !cats.Any(c => Same(c, category)))
            return Out(new { error = $"There is no category '{category}'.", categories = cats,
                hint = "For a merchant or a word in the description, use find_transactions with text." });

        var account = Str(a, "account");
        if (account is not null)
        {
            var match = Pick(accounts, x => x, account);
            if (match is null) return Out(new { error = $"There is no account '{account}'.", accounts });
            // Filtering happens in memory against the one account name that Pick resolved, not
            // against the raw text the model sent.
            rows = rows.Where(r => r.Account == match).ToList();
        }
        if (category is not null) rows = rows.Where(r => Same(r.Category, category)).ToList();

        var grouped = group switch
        {
            "merchant" => rows.GroupBy(r => Merchant(r.MerchantKey ?? r.Description)),
            "month" => rows.GroupBy(r => r.PostedDate.ToString("yyyy-MM", CultureInfo.InvariantCulture)),
            _ => rows.GroupBy(r => r.Category),
        };

        // Spending rows carry negative amounts, so the sum is negated to report a positive figure;
        // an outflow of -1200 becomes 1200. Size order puts the largest group first; month groups
        // all share key 0 and fall through to key order.
        var groups = grouped
            .Select(g => new { key = g.Key, amount_inr = R(-g.Sum(x => x.Amount)), count = g.Count() })
            // A month is a position in time: listed earliest-first it reads as a trend, and
            // re-sorted by size it's just three numbers and loses the word.
            .OrderBy(x => group == "month" ? 0m : -x.amount_inr)
            .ThenBy(x => group == "month" ? x.key : "")
            .ToList();

        var months = MonthsSpanned(from, to);
        return Out(new
        {
            from,
            to,
            group_by = group,
            category,
            total_spent_inr = R(-rows.Sum(r => r.Amount)),
            transactions = rows.Count,
            months_spanned = months,
            monthly_average_inr = R(-rows.Sum(r => r.Amount) / months),
            groups = groups.Take(25),
        });
    }
}
