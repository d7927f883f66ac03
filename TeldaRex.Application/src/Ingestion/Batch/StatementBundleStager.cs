using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>
/// Unpacks a v2 backup bundle: every statement the household had imported, gathered into one
/// <c>.wwjson</c> file. Each statement is staged for review as if it had just been uploaded, and
/// the transactions of activity statements are categorized on the way in.
/// </summary>
/// <remarks>
/// A bundle is an array of per-statement payloads. Which shape an entry has is told by what is
/// inside it: <c>Trades</c> is a portfolio, <c>Transactions</c> is activity. Entries are keyed by a
/// hash of their content, so restoring the same bundle again leaves nothing twice.
/// </remarks>
public sealed class StatementBundleStager : IStatementBundleStager
{
    private readonly ITeldaRexDbContext _db;
    private readonly ITransactionCategorizer _categorizer;

    /// <summary>The bundle's file extension.</summary>
    public const string Extension = ".wwjson";

    /// <summary>
    /// Changes are saved often enough that an interrupted restore keeps what it has already written,
    /// so it can be run again without doubling anything. Content-hash dedup makes a rerun harmless,
    /// and the work already saved only takes longer to repeat.
    /// </summary>
    private const int SaveEvery = 100;

    /// <summary>How a backup file is read back.</summary>
    public static readonly JsonSerializerOptions ReadOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters =
        {
            // Terms are stored as text, and older backups spell them differently.
            new LotTermJsonConverter(),
            new JsonStringEnumConverter(),
        },
    };

    /// <summary>Builds the stager over the tenant database and the transaction categorizer.</summary>
    public StatementBundleStager(ITeldaRexDbContext db, ITransactionCategorizer categorizer)
    { _db = db; _categorizer = categorizer; }

    /// <summary>
    /// Whether a file is a backup bundle rather than something to parse. Judged by the name and by
    /// the content's first byte past any whitespace or byte-order mark.
    /// </summary>
    public static bool IsBundle(IngestFile file)
    {
        // The name is checked first, so content is only inspected for files that already carry the
        // bundle extension.
        if (!file.FileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) return false;

        // Only the first 64 bytes are inspected; content that is empty or all whitespace and
        // byte-order mark within them is not a bundle.
        var head = file.Content.AsSpan(0, Math.Min(file.Content.Length, 64));
        foreach (var b in head)
        {
            // Whitespace, and the three bytes of a UTF-8 byte-order mark.
            if (b is 0x09 or 0x0A or 0x0D or 0x20 or 0xEF or 0xBB or 0xBF) continue;
            // The first meaningful byte decides: '[' is a v2 array, '{' is a single v1 statement.
            return b == '[' || b == '{';
        }
        return false;
    }

    /// <summary>
    /// Stages every statement in a bundle and saves what is new. Statements already imported
    /// under the same content hash are skipped, so restoring a backup onto a household that already
    /// holds some of its statements fills in the rest rather than erroring.
    /// </summary>
    public async Task<BundleIngestionResult> StageAsync(IngestFile file, Guid householdId, CancellationToken ct = default)
    {
        List<(string Hash, ExtractedStatement? Bank, ExtractedPortfolioStatement? Portfolio, string Label)> parsed;
        // Only JSON errors become a failed result; any other exception from reading passes to the
        // caller.
        try { parsed = Read(file); }
        catch (JsonException ex)
        {
            return new BundleIngestionResult(IngestionStatus.Failed,
                Array.Empty<StagedBundleStatement>(), 0, "This bundle isn't valid: " + ex.Message);
        }

        if (parsed.Count == 0)
            return new BundleIngestionResult(IngestionStatus.Failed,
                Array.Empty<StagedBundleStatement>(), 0, "This bundle holds no statements.");

        var hashes = parsed.Select(p => p.Hash).ToList();
        var existing = await _db.StatementImports.Where(s => s.HouseholdId == householdId && hashes.Contains(s.FileSha256)).ToListAsync(ct);
        // Committed hashes are the ones skipped below, and their count is reported back as already
        // imported.
        var committed = existing.Where(s => s.Status == ImportStatus.Committed).Select(s => s.FileSha256).ToHashSet();

        // Anything left half-finished is cleared before it's restaged, so an interrupted restore
        // doesn't pile up duplicate drafts.
        var stale = existing.Where(s => s.Status != ImportStatus.Committed).ToList();
        if (stale.Count > 0)
        {
            // Removing the uncommitted drafts first means each hash restaged below ends up with
            // one row, not a leftover draft beside a new one.
            _db.StatementImports.RemoveRange(stale);
            await _db.SaveChangesAsync(ct);
        }

        var staged = new List<StagedBundleStatement>();
        var pending = 0;
        foreach (var (hash, bank, portfolio, label) in parsed)
        {
            // A hash repeated within the bundle was already dropped in Read, so each remaining
            // hash is staged at most once.
            if (committed.Contains(hash)) continue;   // already imported and committed

            var import = new StatementImport
            {
                HouseholdId = householdId,
                SourceFileName = Clip(file.FileName + " › " + label, 512),
                FileSha256 = hash,
                Status = ImportStatus.InReview,
                Method = ExtractionMethod.Bundle,
            };

            if (portfolio != null)
            {
                import.InstitutionCode = Clip(portfolio.InstitutionCode, 64);
                import.PeriodStart = portfolio.PeriodStart;
                import.PeriodEnd = portfolio.PeriodEnd;
                import.RawExtractionJson = JsonSerializer.Serialize(portfolio);
                _db.StatementImports.Add(import);
                staged.Add(new StagedBundleStatement(import.Id, label, null, portfolio));
            }
            else
            {
                // Older bundles may lack the statement's period, and their transactions carry no
                // categories, so both are filled in here.
                var statement = await CategorizeAsync(WithPeriod(bank!), householdId, ct);
                import.InstitutionCode = Clip(statement.InstitutionCode, 64);
                import.PeriodStart = statement.PeriodStart;
                import.PeriodEnd = statement.PeriodEnd;
                import.RawExtractionJson = JsonSerializer.Serialize(statement);
                _db.StatementImports.Add(import);
                staged.Add(new StagedBundleStatement(import.Id, label, statement, null));
            }

            // With SaveEvery at 100, a bundle of 250 new statements is saved after the 100th, the
            // 200th, and then the last 50 below.
            if (++pending >= SaveEvery)
            {
                await _db.SaveChangesAsync(ct);
                pending = 0;
            }
        }

        // Flushes the final partial batch; when the count is an exact multiple of SaveEvery,
        // nothing is left here.
        if (pending > 0) await _db.SaveChangesAsync(ct);

        // Reached only when every parsed statement was already committed, since a non-empty parse
        // stages anything not committed.
        if (staged.Count == 0)
            return new BundleIngestionResult(IngestionStatus.AlreadyImported, Array.Empty<StagedBundleStatement>(),
                committed.Count,
                $"Every statement in this bundle ({committed.Count}) was already imported and committed.");

        var skipped = committed.Count > 0 ? $"; {committed.Count} already imported" : "";
        return new BundleIngestionResult(IngestionStatus.Staged, staged, committed.Count,
            $"Staged {staged.Count} statement{(staged.Count == 1 ? "" : "s")} from the bundle{skipped}.");
    }

    private static List<(string Hash, ExtractedStatement? Bank, ExtractedPortfolioStatement? Portfolio, string Label)> Read(IngestFile file)
    {
        // Trailing commas are tolerated; any other malformed JSON throws a JsonException, which
        // StageAsync turns into a failed result.
        using var doc = JsonDocument.Parse(file.Content, new JsonDocumentOptions { AllowTrailingCommas = true });

        // A bundle is an array; accept a single statement too, so a v1 export still works.
        var entries = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : [doc.RootElement];

        var parsed = new List<(string, ExtractedStatement?, ExtractedPortfolioStatement?, string)>();
        var seen = new HashSet<string>();

        for (var i = 0; i < entries.Count; i++)
        {
            // Array items that aren't objects are skipped, but they still count toward the
            // position used in the fallback label.
            var e = entries[i];
            if (e.ValueKind != JsonValueKind.Object) continue;

            // Entries are keyed by a hash of their content, so a statement restored before is
            // recognised again.
            var hash = "bundle:" + Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(e.GetRawText())))[..57];
            // "bundle:" is 7 characters and 57 hex digits follow, so the key is 64 characters
            // long, the length of a full SHA-256 hex string. The hash is over the raw entry text,
            // so the same statement written with different spacing gets a different key.
            if (!seen.Add(hash)) continue;   // the same statement repeated in the bundle

            // The fallback label is 1-based: the third array item becomes "statement 3".
            var label = Text(e, "SourceFile") ?? $"statement {i + 1}";

            // An entry holding both Trades and Transactions is read as a portfolio; one holding
            // neither is left out of the result.
            if (Has(e, "Trades"))
            {
                var statement = JsonSerializer.Deserialize<ExtractedPortfolioStatement>(e, ReadOptions);
                if (statement != null)
                    parsed.Add((hash, null, statement,
                        Text(e, "BrokerName") is { } b ? $"{b} ({label})" : label));
            }
            else if (Has(e, "Transactions"))
            {
                var statement = JsonSerializer.Deserialize<ExtractedStatement>(e, ReadOptions);
                if (statement != null) parsed.Add((hash, statement, null, label));
            }
        }

        return parsed;
    }

    private static ExtractedStatement WithPeriod(ExtractedStatement s)
    {
        // A statement with no transactions keeps whatever period it had, even a missing one, since
        // there are no dates to take it from.
        if (s.Transactions.Count == 0 || (s.PeriodStart is not null && s.PeriodEnd is not null)) return s;

        // A missing period is taken from the transactions' dates and marked as coming from them.
        return s with
        {
            PeriodStart = s.PeriodStart ?? s.Transactions.Min(t => t.Date),
            PeriodEnd = s.PeriodEnd ?? s.Transactions.Max(t => t.Date),
            PeriodFromRows = true,
        };
    }

    private async Task<ExtractedStatement> CategorizeAsync(ExtractedStatement s, Guid householdId, CancellationToken ct)
    {
        // No transactions means nothing to send to the categorizer.
        if (s.Transactions.Count == 0) return s;

        IReadOnlyDictionary<string, CategorySuggestion> suggestions;
        try
        {
            suggestions = await _categorizer.SuggestAsync(
                householdId, s.Transactions.Select(t => t.Description).ToList(), ct);

            if (suggestions.Count == 0) return s;

            return s with
            {
                Transactions = s.Transactions.Select(t => !suggestions.TryGetValue(t.Description, out var hit)
                    ? t
                    : t with { CategoryId = hit.CategoryId, CategorySource = hit.Source }).ToList(),
            };
        }
        catch
        {
            // A categorizer that's down, misconfigured or just unlucky costs a restored statement
            // its categories, not its transactions, so the statement is always restored.
            return s;
        }
    }

    private static bool Has(JsonElement e, string name) =>
        e.EnumerateObject().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    private static string? Text(JsonElement e, string name)
    {
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String)
                return p.Value.GetString();
        return null;
    }

    /// <summary>
    /// Cuts to at most max characters; for example, the 512 limit keeps a long file name and label
    /// pair within the column.
    /// </summary>
    private static string? Clip(string? s, int max) => s is null ? null : (s.Length > max ? s[..max] : s);
}

/// <summary>
/// A lot's term from a backup, whether it's the current word, the words older backups used, or a raw
/// number. Anything unrecognised is treated as unknown rather than read as short, which would file a
/// long-term holding under the short-term column.
/// </summary>
public sealed class LotTermJsonConverter : JsonConverter<LotTerm>
{
    public override LotTerm Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A raw number is cast straight to the enum without a range check.
        if (reader.TokenType == JsonTokenType.Number) return (LotTerm)reader.GetInt32();

        // Spaces and hyphens are removed and case is ignored, so "Long-Term" and "long term" both
        // read as "longterm"; a JSON null reads as empty and becomes Unknown.
        var text = (reader.GetString() ?? "").Replace(" ", "").Replace("-", "").ToLowerInvariant();
        return text switch
        {
            "short" or "shortterm" or "st" => LotTerm.ShortTerm,
            "long" or "longterm" or "lt" => LotTerm.LongTerm,
            _ => LotTerm.Unknown,
        };
    }

    public override void Write(Utf8JsonWriter writer, LotTerm value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
