/*
 * Converts the arguments of a propose_import tool call into an ExtractedStatement, then packs that
 * statement into an in-memory file so it goes through the same bundle staging as an uploaded file.
 * ToStatement drops rows without a parseable date or a non-zero amount, turns direction into a
 * debit or a credit, sorts by date and takes the period from the first and last rows. ToBundle
 * calls ToStatement and serializes its result.
 */
using System.Text.Json;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Batch;

namespace TeldaRex.Application.Assistant;

/// <summary>Turns a `propose_import` tool call back into the statement the bubble already knows how to stage and confirm.</summary>
public static class AssistantImport
{
    public static ExtractedStatement ToStatement(JsonElement args)
    {
        var rows = new List<ExtractedTransaction>();
        // If args is not an object, or has no "rows" array, the statement comes back empty, with
        // null period dates and PeriodFromRows false.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("rows", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in arr.EnumerateArray())
            {
                // Today's date is passed to AssistantDates.Parse as its second argument; a row
                // whose date yields null is skipped without any error.
                var date = AssistantDates.Parse(AssistantTools.Str(r, "date"), DateOnly.FromDateTime(DateTime.Today));
                if (date is null)
                {
                    continue;
                }

                var amount = AssistantTools.Num(r, "amount");
                // A missing or zero amount drops the row, so a statement never holds a transaction
                // with neither debit nor credit.
                if (amount is null || amount.Value == 0)
                {
                    continue;
                }

                // Direction defaults to "out"; any value starting with "in" in any case ("In",
                // "inward", "income") makes a credit. The sign is discarded by Math.Abs, so
                // {direction:"in", amount:-500} gives Credit 500 and Debit null.
                var inward = (AssistantTools.Str(r, "direction") ?? "out").StartsWith("in", StringComparison.OrdinalIgnoreCase);
                rows.Add(new ExtractedTransaction
                {
                    Date = date.Value,
                    Description = (AssistantTools.Str(r, "description") ?? "").Trim(),
                    Debit = inward ? null : Math.Abs(amount.Value),
                    Credit = inward ? Math.Abs(amount.Value) : null
                });
            }
        }

        // PeriodStart and PeriodEnd below read rows[0] and rows[^1], so this sort must come first;
        // OrderBy is stable, so rows sharing a date keep their input order.
        rows = rows.OrderBy(r => r.Date).ToList();

        return new ExtractedStatement
        {
            AccountName = args.ValueKind == JsonValueKind.Object ? AssistantTools.Str(args, "account") : null,
            PeriodStart = rows.Count > 0 ? rows[0].Date : null,
            PeriodEnd = rows.Count > 0 ? rows[^1].Date : null,
            Source = "Assistant",
            PeriodFromRows = rows.Count > 0,
            Transactions = rows
        };
    }

    /// <summary>The preview-and-confirm bubble takes a file, so the proposed rows travel there the way a typed file would.</summary>
    public static IngestFile ToBundle(JsonElement args, DateTimeOffset now)
    {
        var statement = ToStatement(args);
        // Serialized as a one-element array using StatementBundleStager.ReadOptions.
        var json = JsonSerializer.Serialize<ExtractedStatement[]>([statement], StatementBundleStager.ReadOptions);
        // Name is stamped to the second, as "assistant-yyyyMMdd-HHmmss.wwjson", so two bundles
        // made in the same second get the same name.
        return new IngestFile($"assistant-{now:yyyyMMdd-HHmmss}{".wwjson"}", System.Text.Encoding.UTF8.GetBytes(json));
    }
}
