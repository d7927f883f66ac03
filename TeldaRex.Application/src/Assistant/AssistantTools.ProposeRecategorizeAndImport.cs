/*
 * Builds two assistant tool replies that propose changes without saving them. The recategorize
 * reply pairs a household category with the newest transaction whose description contains a
 * merchant text. The import reply turns rows from the model into normalised date, description,
 * amount and direction entries, with an optional account. Lookups read the household's categories,
 * transactions and accounts without tracking. Every outcome, errors included, comes back as JSON
 * text so the model can read it and try again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;

namespace TeldaRex.Application.Assistant;

/// <summary>
/// What the model is allowed to do, and only this. Reading the household's books and preparing an action for the
/// user to confirm are fine; nothing here saves a change, so every tool returns text.
/// </summary>
public sealed partial class AssistantTools
{
	/// <summary>
	/// Prepares moving the latest transaction that mentions a merchant to a category the household has.
	/// </summary>
	private async Task<string> RecategorizeAsync(JsonElement args, IServiceProvider sp)
	{
		var db = sp.GetRequiredService<ITeldaRexDbContext>();
		var merchant = Str(args, "merchant").Trim();

		var categories = await db.Categories.AsNoTracking()
			.Where(c => c.HouseholdId == Hh)
			.Select(c => new { c.Id, c.Name })
			.ToListAsync();

		// Pick chooses among the household's categories by name; on no match, the reply lists
		// every category name in order so the model can pick a real one.
		var category = Pick(categories, c => c.Name, Str(args, "category"));
		if (category == null)
			return Out(new
			{
				error = $"There is no category '{Str(args, "category")}'.",
				categories = categories.Select(c => c.Name).Order(),
			});

		// Lowering both sides makes the match ignore case, so "tesco" finds "TESCO STORES"; the
		// newest posted date wins.
		var lowered = merchant.ToLower();
		var match = await db.Transactions.AsNoTracking()
			.Where(t => t.HouseholdId == Hh && t.Description.ToLower().Contains(lowered))
			.OrderByDescending(t => t.PostedDate)
			.Select(t => new { t.Id, t.Description })
			.FirstOrDefaultAsync();

		if (match == null)
			return Out(new { error = $"No transaction mentions '{merchant}'." });

		var payload = new JsonObject
		{
			["merchant"] = merchant,
			["transaction_id"] = match.Id.ToString(),
			["category_id"] = category.Id.ToString(),
			["category"] = category.Name,
		};

		return Prepared("recategorize", $"Move {merchant} to {category.Name}", payload);
	}

	/// <summary>
	/// Prepares importing the rows the model read, leaving out and reporting the ones without a readable date and
	/// amount.
	/// </summary>
	private async Task<string> ImportAsync(JsonElement args, IServiceProvider sp)
	{
		// A missing, non-array or empty rows property is refused before any row is read.
		if (!args.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0)
			return Out(new { error = "Give every transaction in rows." });

		var kept = new JsonArray();
		var skipped = new List<string>();

		foreach (var row in rows.EnumerateArray())
		{
			var date = row.ValueKind == JsonValueKind.Object ? Date(row, "date") : null;
			var amount = row.ValueKind == JsonValueKind.Object ? Num(row, "amount") : null;

			// A zero amount is skipped like an unreadable one, and each skipped row's raw JSON is
			// kept to report back.
			if (date is null || amount is null || amount.Value == 0m)
			{
				skipped.Add(row.GetRawText());
				continue;
			}

			var direction = (Str(row, "direction") ?? "").Trim().ToLowerInvariant();
			// With no direction, the sign decides: -12.50 becomes incoming and is stored as 12.50.
			// With a direction, only in, credit, cr or received mean incoming; any other word,
			// such as debit, gives out.
			var incoming = direction.Length == 0
				? amount < 0m
				: direction is "in" or "credit" or "cr" or "received";

			var item = new JsonObject
			{
				["date"] = IsoDay(date.Value),
				["description"] = (Str(row, "description") ?? "").Trim(),
				["amount"] = Math.Abs(amount.Value),
				["direction"] = incoming ? "in" : "out",
			};

			var category = Str(row, "category");
			if (!string.IsNullOrEmpty(category))
				item["category"] = category;

			kept.Add(item);
		}

		if (kept.Count == 0)
			return Out(new
			{
				error = "No row had a readable date and amount. Give dates as yyyy-MM-dd and amounts as numbers.",
				rows = skipped,
			});

		var payload = new JsonObject { ["rows"] = kept };

		// The account text is kept as given; when it matches a household account, that account's
		// id is added and its stored Name replaces the text.
		var account = Str(args, "account");
		if (!string.IsNullOrEmpty(account))
		{
			payload["account"] = account;

			var accounts = await sp.GetRequiredService<ITeldaRexDbContext>().Accounts.AsNoTracking()
				.Where(x => x.HouseholdId == Hh)
				.Select(x => new { x.Id, x.Name })
				.ToListAsync();

			var found = Pick(accounts, x => x.Name, account);
			if (found != null)
			{
				payload["account_id"] = found.Id.ToString();
				payload["account"] = found.Name;
			}
		}

		var count = kept.Count;
		var name = payload["account"]?.GetValue<string>();
		var into = name != null ? $" into {name}" : "";

		var prepared = Prepared("import", $"Import {count} transaction{(count == 1 ? "" : "s")}{into}", payload);

		// With skipped rows, the reply carries the same summary plus the raw skipped rows and a
		// note asking the model to tell the user.
		return skipped.Count == 0
			? prepared
			: Out(new
			{
				status = "prepared",
				summary = $"Import {count} transaction{(count == 1 ? "" : "s")}{into}",
				skipped,
				note = "These rows had no readable date or amount and were left out; tell the user.",
			});
	}
}
