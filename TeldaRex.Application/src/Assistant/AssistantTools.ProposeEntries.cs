/*
 * Turns assistant tool arguments into a proposed cash transaction or broker trade for the user to
 * review. Each method reads only the current household's accounts with no-tracking queries and
 * matches the requested name with Pick. It then checks the numbers, fills in defaults and builds a
 * JsonObject payload. The payload and a one-line summary go to Prepared. Failed lookups or checks
 * return an Out error object instead, and a failed account lookup also lists the valid account
 * names.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

public sealed partial class AssistantTools
{
    // ---- Writing one: prepare a transaction for review ----

    public async Task<string> AddTransactionAsync(IServiceProvider sp, JsonElement a)
    {
        ITeldaRexDbContext db = sp.GetRequiredService<ITeldaRexDbContext>();
        // Only Id and Name are loaded, which is enough for Pick to match by name and for the error
        // to list the choices.
        var accounts = await db.Accounts.AsNoTracking()
            .Where(x => x.HouseholdId == Hh)
            .Select(x => new { x.Id, x.Name })
            .ToListAsync();
        var account = Pick(accounts, x => x.Name, Str(a, "account"));
        if (account == null)
        {
            return Out(new { error = $"There is no account '{Str(a, "account")}'.", available = accounts.Select(x => x.Name) });
        }
        decimal? amount = Num(a, "amount");
        // A missing, zero or negative amount is rejected, so direction alone carries the sign.
        if (amount == null || amount <= 0)
        {
            return Out(new { error = "Give the amount as a positive number." });
        }

        // A missing or unreadable date falls back to Today.
        DateOnly date = Date(a, "date") ?? Today;
        // Any value starting with "in", such as "Income", gives "in". Anything else, including a
        // missing value, gives "out".
        string direction = (Str(a, "direction") ?? "out").StartsWith("in", StringComparison.OrdinalIgnoreCase) ? "in" : "out";
        string description = Str(a, "description").Trim();

        JsonObject input = new()
        {
            ["account_id"] = account.Id.ToString(),
            ["account"] = account.Name,
            ["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["amount"] = amount.Value,
            ["direction"] = direction,
            ["description"] = description,
        };

        string? categoryName = Str(a, "category");
        // The category is optional. A name that Pick cannot match is dropped without an error, and
        // the entry is still prepared without category fields.
        if (!string.IsNullOrEmpty(categoryName))
        {
            var categories = await db.Categories.AsNoTracking()
                .Where(c => c.HouseholdId == Hh)
                .Select(c => new { c.Id, c.Name })
                .ToListAsync();
            var category = Pick(categories, c => c.Name, categoryName);
            if (category != null)
            {
                input["category_id"] = category.Id.ToString();
                input["category"] = category.Name;
            }
        }

        string verb = direction == "in" ? "Received" : "Spent";
        // The date uses the current culture's "d MMM" pattern, which is display text only. The
        // payload keeps the invariant yyyy-MM-dd form.
        return Prepared("transaction", $"{verb} {Inr(amount.Value)} · {description} · {account.Name} · {date:d MMM}", input);
    }

    public async Task<string> AddTradeAsync(IServiceProvider sp, JsonElement a)
    {
        ITeldaRexDbContext db = sp.GetRequiredService<ITeldaRexDbContext>();
        // Only equity and mutual fund accounts can take a trade. The asset-class filter
        // runs in memory after the query, so the error below lists only those accounts.
        var accounts = (await db.Accounts.AsNoTracking()
                .Where(x => x.HouseholdId == Hh)
                .Select(x => new { x.Id, x.Name, x.AssetClass })
                .ToListAsync())
            .Where(x => x.AssetClass is AssetClass.EquityIndia or AssetClass.EquityInternational or AssetClass.MutualFund)
            .ToList();
        var account = Pick(accounts, x => x.Name, Str(a, "account"));
        if (account == null)
        {
            return Out(new { error = $"There is no broker account '{Str(a, "account")}'.", available = accounts.Select(x => x.Name) });
        }

        decimal? quantity = Num(a, "quantity");
        decimal? price = Num(a, "price");
        // Both values must be present and above zero. Buy or sell is carried by side, not by a
        // negative quantity.
        if (quantity == null || quantity <= 0 || price == null || price <= 0)
        {
            return Out(new { error = "Give the quantity and price as positive numbers." });
        }

        // Any side starting with "s", such as "Sold", becomes "sell". Everything else, including a
        // missing side, becomes "buy".
        string side = (Str(a, "side") ?? "buy").StartsWith("s", StringComparison.OrdinalIgnoreCase) ? "sell" : "buy";
        string symbol = Str(a, "symbol").Trim().ToUpperInvariant();
        DateOnly date = Date(a, "date") ?? Today;

        JsonObject input = new()
        {
            ["account_id"] = account.Id.ToString(),
            ["account"] = account.Name,
            ["symbol"] = symbol,
            ["side"] = side,
            ["quantity"] = quantity.Value,
            ["price"] = price.Value,
            ["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };

        string verb = side == "sell" ? "Sell" : "Buy";
        // Quantity shows up to four decimals, so 2.5000 prints as "2.5". Price is rounded to two,
        // so 123.456 prints as "123.46".
        return Prepared("trade", $"{verb} {quantity.Value:0.####} {symbol} at {price.Value:0.##} · {account.Name} · {date:d MMM}", input);
    }
}
