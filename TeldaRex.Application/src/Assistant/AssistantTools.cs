/*
 * Exposes a household's assistant tools as a catalogue of named entries, each with a description,
 * a JSON-schema parameter object and a runner, and dispatches model calls to them by name. A call
 * flows through RunAsync into RunCoreAsync, which finds the tool, parses the argument text as
 * JSON, checks the schema's required names, runs the tool, turns a set of expected exception types
 * into error JSON and caps the result length; RunAsync then raises Called with the final text.
 * Failures come back as serialized JSON objects rather than exceptions, so the model can read them
 * and retry. Small helpers read loose argument values (strings, numbers written with currency
 * marks, dates relative to a fixed today), match user-typed names against stored ones, and run
 * work inside a fresh dependency-injection scope that is disposed when the work ends. Label turns
 * a tool name and its arguments into short chip text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;
using TeldaRex.Contracts;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

/// <summary>
/// Read-only tools over one household, plus proposal tools that prepare
/// changes for the user to confirm. A fresh scope is opened for every tool
/// call; tools never change data themselves.
/// </summary>
public sealed partial class AssistantTools(
    IServiceScopeFactory scopes, Guid householdId, DateOnly today, bool webEnabled)
{
    /// <summary>
    /// Member bodies read these readonly fields rather than the captured primary-constructor
    /// parameters, because a member with the same name shadows the parameter.
    /// </summary>
    private readonly IServiceScopeFactory scopes = scopes;
    private readonly Guid householdId = householdId;
    private readonly DateOnly today = today;
    private readonly bool webEnabled = webEnabled;

    /// <summary>
    /// Applied once per call in RunCoreAsync: a 7000-character result keeps its first 6000
    /// characters and gains " …(cut)", so the returned text is 6007 characters long.
    /// </summary>
    public const int MaxResultChars = 6000;

    public List<AssistantProposal> Proposals { get; } = [];
    /// <summary>
    /// Raised with the tool name, the raw argument text and the returned text, after every call
    /// that returns, including unknown-tool, bad-JSON and caught-failure results.
    /// </summary>
    public event Action<string, string, string>? Called;

    private Guid Hh => householdId;
    private DateOnly Today => today;
    private IReadOnlyList<AssistantTool>? _all;
    /// <summary>
    /// Built on first access and then reused, so the same list serves the name lookup and the list
    /// of names offered when a name is unknown.
    /// </summary>
    public IReadOnlyList<AssistantTool> All => _all ??= Build();

    public async Task<string> RunAsync(string name, string arguments)
    {
        // Exceptions outside the types RunCoreAsync catches escape here, and in that case Called
        // is not raised.
        var result = await RunCoreAsync(name, arguments);
        Called?.Invoke(name, arguments, result);
        return result;
    }

    private async Task<string> RunCoreAsync(string name, string arguments)
    {
        // The name match is ordinal and case-sensitive; if two entries shared a name, the first in
        // Build's order would win.
        var tool = All.FirstOrDefault(t => t.Name == name);
        if (tool is null)
        {
            // Listing every tool name in the error lets the model correct a misspelt name on its
            // next call.
            return Out(new
            {
                error = $"There is no tool called '{name}'.",
                available = All.Select(t => t.Name)
            });
        }

        JsonElement args;
        try
        {
            // Empty or whitespace-only argument text is treated as an empty object, so tools with
            // no required parameters still run. Clone gives an element that no longer depends on
            // the parsed document.
            args = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments).RootElement.Clone();
        }
        catch (JsonException)
        {
            return Out(new { error = "The arguments were not valid JSON." });
        }

        // The schema is both the model's guide and the check: reject a call
        // missing what its own parameters say is required instead of running
        // it on empty strings.
        var missing = Missing(tool, args);
        // For example, get_lots called with a symbol of only spaces never runs and returns
        // "Missing: symbol.".
        if (missing.Count > 0)
            return Out(new { error = "Missing: " + string.Join(", ", missing) + "." });

        string result;
        try
        {
            // Only the listed exception types become an error result with their message; any other
            // type propagates to the caller of RunAsync.
            result = await tool.Run(args);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or FormatException or DbUpdateException or HttpRequestException)
        {
            result = Out(new { error = "The tool failed: " + ex.Message });
        }
        // Every result is capped here, and "…(cut)" marks a shortened one.
        return result.Length > MaxResultChars
            ? result[..MaxResultChars] + " …(cut)"
            : result;
    }

    /// <summary>
    /// Reads the tool's own "required" array and reports each name whose argument is absent, JSON
    /// null, or a string that is empty or whitespace. Numbers and booleans count as present
    /// whatever their value, so an amount of 0 passes, and when the arguments are not a JSON object
    /// every required name is reported.
    /// </summary>
    private static List<string> Missing(AssistantTool tool, JsonElement args)
    {
        var missing = new List<string>();
        // A schema without a required array means nothing is checked.
        if (tool.Parameters["required"] is not JsonArray required) return missing;
        foreach (var node in required)
        {
            // Entries are assumed to be non-null strings, which holds for schemas built by Schema
            // and ImportSchema, since they only add parameter names.
            var name = node!.GetValue<string>();
            if (args.ValueKind != JsonValueKind.Object
                || !args.TryGetProperty(name, out var value)
                || value.ValueKind == JsonValueKind.Null
                || (value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString())))
                missing.Add(name);
        }
        return missing;
    }

    // A short label for the chat's tool chips: what was looked up, with the
    // main argument where there is one, and failing that just the name.
    public static string Label(string name, string arguments)
    {
        // On bad JSON the element stays default (undefined kind); Str returns null for it, so
        // every label falls back to its plain text.
        JsonElement element;
        try
        {
            element = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(arguments) ? "{}" : arguments).RootElement;
        }
        catch (JsonException)
        {
            element = default;
        }
        // The period is shown only when both from and to are present; each goes through ShortDate,
        // and a single date adds nothing.
        var period = Str(element, "from") is { } from && Str(element, "to") is { } to
            ? " · " + ShortDate(from) + " to " + ShortDate(to) : "";
        // These keys must match the names given in Build to get a friendly label. A web_search
        // without a query ends in "Searched the web: " with nothing after; open_web_page shows
        // only the host of an absolute URL; any other propose_ name reads "Prepared a task", and
        // an unknown name is shown as it is.
        return name switch
        {
            "get_accounts" => "Accounts",
            "get_net_worth" => "Net worth",
            "get_spending" => "Spending" + (Str(element, "category") is { } c ? " · " + c : "")
                + (Str(element, "account") is { } a ? " · " + a : "") + period,
            "find_transactions" => "Transactions"
                + (Str(element, "text") is { } t ? " · “" + t + "”" : "")
                + (Str(element, "category") is { } c2 ? " · " + c2 : "") + period,
            "get_cashflow" => "Income and spending",
            "get_budgets" => "Budgets",
            "get_bills" => "Bills",
            "get_investments" => "Investments",
            "get_lots" => "Lots" + (Str(element, "symbol") is { } s ? " · " + s : ""),
            "get_loans" => "Loans",
            "loan_prepayment_what_if" => "Prepayment what-if",
            "get_stock_grants" => "Stock grants",
            "get_property" => "Property",
            "get_insurance" => "Insurance",
            "search_policy_document" => "Policy wording",
            "get_goals" => "Goals",
            "get_tax_summary" => "Tax",
            "get_market_data" => "Market data",
            "web_search" => "Searched the web: " + Str(element, "query"),
            "open_web_page" => Str(element, "url") is { } link && Uri.TryCreate(link, UriKind.Absolute, out var uri)
                ? "Read " + uri.Host : "Read a web page",
            _ => name.StartsWith("propose_", StringComparison.Ordinal)
                ? "Prepared a task" : name
        };
    }

    /// <summary>
    /// Text that does not parse as a date under invariant culture is returned unchanged, so the
    /// chip still shows what was asked.
    /// </summary>
    private static string ShortDate(string s) => DateOnly.TryParse(s,
        CultureInfo.InvariantCulture, out var d) ? d.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : s;

    private static string Out(object value) => JsonSerializer.Serialize(value, Json);
    /// <summary>
    /// Rounds to whole units with midpoints away from zero: 2.5 becomes 3 and -2.5 becomes -3,
    /// where the default banker's rounding would give 2 and -2.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);

    /// <summary>Rupees with Indian digit grouping.</summary>
    private static string Inr(decimal v) =>
        "₹" + Math.Abs(v).ToString("#,##0.##", India);

    /// <summary>
    /// Enum values without their own label fall back to the enum member's name.
    /// </summary>
    private static string Label(AssetClass c) => c switch
    {
        AssetClass.EquityIndia => "Indian equity",
        AssetClass.EquityInternational => "International equity",
        AssetClass.MutualFund => "Mutual funds",
        AssetClass.FixedIncome => "Fixed income",
        AssetClass.RealEstate => "Real estate",
        AssetClass.Bullion => "Gold and silver",
        AssetClass.Insurance => "Insurance (cash value)",
        AssetClass.UnlistedShares => "Unlisted shares",
        _ => c.ToString()
    };

    /// <summary>
    /// Each call opens its own async scope and disposes it even when f throws, so services resolved
    /// inside, such as the database context, live only for that one piece of work.
    /// </summary>
    internal async Task<T> With<T>(Func<IServiceProvider, Task<T>> f)
    {
        var scope = scopes.CreateAsyncScope();
        try { return await f(scope.ServiceProvider); }
        finally { await scope.DisposeAsync(); }
    }

    /// <summary>
    /// Builds a JSON-schema object from flat parameter tuples. A required array is always written,
    /// empty when no parameter is required, so Missing always has one to read for these schemas. A
    /// repeated name replaces the earlier property, but it is added to required again.
    /// </summary>
    private static JsonObject Schema(params (string Name, string Type, string Description, bool Required, string[]? Enum)[] props)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var p in props)
        {
            var node = new JsonObject { ["type"] = p.Type, ["description"] = p.Description };
            if (p.Enum is not null)
                node["enum"] = new JsonArray(p.Enum.Select(x => (JsonNode)x).ToArray());
            properties[p.Name] = node;
            if (p.Required) required.Add(p.Name);
        }
        return new JsonObject { ["type"] = "object", ["properties"] = properties, ["required"] = required };
    }

    /// <summary>
    /// Positional tuple helper, so catalogue entries can pass required and enum as named optional
    /// arguments.
    /// </summary>
    private static (string, string, string, bool, string[]?) P(string name, string type, string description, bool required = false, string[]? @enum = null)
        => (name, type, description, required, @enum);

    /// <summary>
    /// Strings come back as their value and other kinds as their raw JSON text, so a number 12.5
    /// gives "12.5". A missing property, JSON null or a non-object element gives null.
    /// </summary>
    internal static string? Str(JsonElement a, string name) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
            ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()
            : null;

    /// <summary>
    /// Strips grouping commas and currency marks before an invariant parse: "₹1,20,000" becomes
    /// "120000" and parses as 120000. Text that still fails to parse gives null, not an exception.
    /// </summary>
    internal static decimal? Num(JsonElement a, string name)
    {
        var s = Str(a, name);
        if (s is null) return null;
        // "Rs." must be removed before "Rs": "Rs. 500" then becomes " 500" and trims to "500",
        // while the other order would leave ". 500", which does not parse.
        s = s.Replace(",", "").Replace("₹", "").Replace("$", "").Replace("Rs.", "").Replace("Rs", "").Trim();
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Dates are read against the fixed today given at construction, so every call in one session
    /// uses the same reference day.
    /// </summary>
    private DateOnly? Date(JsonElement a, string name) => AssistantDates.Parse(Str(a, name), Today);
    /// <summary>
    /// Uses the invariant culture so the output is always yyyy-MM-dd with ASCII digits, whatever
    /// the thread culture is.
    /// </summary>
    private static string IsoDay(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Inclusive months between two dates, at least one.</summary>
    private static int MonthsSpanned(DateOnly from, DateOnly to) =>
        Math.Max(1, (to.Year - from.Year) * 12 + to.Month - from.Month + 1);

    /// <summary>
    /// Each entry gives the name the model calls, the description it reads, the schema whose
    /// required flags Missing enforces, and a runner that receives the parsed arguments. Some
    /// runners open a fresh scope through With; the others are passed directly as method groups.
    /// </summary>
    private List<AssistantTool> Build() =>
    [
        new("get_accounts",
            "List every account with its holder (whose name it is in) and current balance or value: bank, credit card (with limit and amount used), " +
            "brokers, RSU, loan (negative = owed).",
            Schema(),
            _ => GetAccounts()),
        new("get_net_worth",
            "Total net worth now, split by asset class, with the month-end trend over the last 12 months.",
            Schema(),
            _ => GetNetWorth()),
        new("get_spending",
            "Money spent (debits, excluding transfers between own accounts) in a date range, grouped by category, " +
            "merchant or month, optionally for one category or one account. Not income: use get_cashflow. For one " +
            "merchant or a word in the description (Zomato, school fees, electricity) use find_transactions with text.",
            Schema(
                P("from", "string", "Start date yyyy-MM-dd", required: true),
                P("to", "string", "End date yyyy-MM-dd, inclusive", required: true),
                P("group_by", "string", "How to group the totals", @enum: ["category", "merchant", "month"]),
                P("category", "string", "One of the household's categories, exactly as listed"),
                P("account", "string", "One of the household's accounts, exactly as listed")),
            a => With(sp => ComputeReporting(a, sp))),
        new("find_transactions",
            "Find individual transactions by text in the description or notes, date range, account, category or " +
            "amount. Returns the count, the total and up to 15 rows.",
            Schema(
                P("text", "string", "Words to match in the description or notes, e.g. 'zomato'"),
                P("from", "string", "Start date yyyy-MM-dd"),
                P("to", "string", "End date yyyy-MM-dd"),
                P("account", "string", "Account name"),
                P("category", "string", "Category name"),
                P("min_amount", "number", "Smallest absolute amount"),
                P("max_amount", "number", "Largest absolute amount"),
                P("direction", "string", "Money out, in, or both", @enum: ["out", "in", "both"])),
            a => With(sp => SearchTransactionsAsync(sp, a))),
        new("get_cashflow",
            "Income against spending per calendar month for the last N months (transfers between own accounts excluded).",
            Schema(P("months", "integer", "How many months, including this one (default 6)")),
            a => With(GetCashflow(a))),
        new("get_budgets",
            "Budget limits against spending for the current month or year, per category and overall.",
            Schema(P("period", "string", "Which budget", @enum: ["monthly", "yearly"])),
            GetBudgets),
        new("get_bills",
            "Scheduled bills: upcoming ones (rent, utilities, premiums, EMIs, maintenance) and those already paid this month.",
            Schema(P("days_ahead", "integer", "How far ahead to list upcoming bills (default 30)")),
            a => With(GetBills(a))),
        new("get_investments",
            "Investment portfolio: invested amount, market value, unrealised and realised gains, XIRR, each stock/ETF holding, mutual funds, gold, bonds and other assets.",
            Schema(P("market", "string", "Only Indian or international holdings", @enum: ["india", "international", "all"])),
            GetInvestments),
        new("get_lots",
            "Open lots of one holding with purchase date, quantity, cost, and whether each is long-term for Indian tax if sold today.",
            Schema(P("symbol", "string", "Ticker, e.g. INFY.NS or MSFT", required: true)),
            GetLots),
        new("get_loans",
            "Loans: lender, sanctioned, disbursed, outstanding, EMI or Pre-EMI, rate, next instalment, interest paid in total and this financial year, projected closure.",
            Schema(),
            _ => GetLoans()),
        new("loan_prepayment_what_if",
            "Simulate a part-prepayment on a loan: interest saved, new closure date and new EMI. Does not record anything.",
            Schema(
                P("amount", "number", "Prepayment amount in rupees", required: true),
                P("date", "string", "When, yyyy-MM-dd (default today)"),
                P("mode", "string", "Keep the EMI and shorten the tenure, or keep the tenure and lower the EMI", @enum: ["reduce_tenure", "reduce_emi"]),
                P("loan", "string", "Loan name if there is more than one")),
            a => With(PrepaymentImpact(a, new ToolContext(Hh, Today)))),
        new("get_stock_grants",
            "RSU grants: units granted, vested, unvested, the vesting schedule and the next vest.",
            Schema(),
            _ => GetGrants()),
        new("get_property",
            "Properties being bought or owned: agreement value, paid to the builder so far, still due, other costs " +
            "(stamp duty, registration, parking), the next builder demand, loans against it, funding split.",
            Schema(),
            _ => With(PropertiesAsync)),
        new("get_insurance",
            "Insurance policies: type, insurer, insured person, cover (sum assured), premium and when it is next due, plus total life and health cover.",
            Schema(),
            _ => GetInsurance()),
        new("search_policy_document",
            "Search the wording of an insurance policy document for what it covers, excludes, waiting periods, " +
            "limits and claim rules. Returns the matching passages with page numbers.",
            Schema(
                P("question", "string", "What to look for, e.g. 'cataract waiting period'", required: true),
                P("policy", "string", "Policy or plan name")),
            SearchPolicyDocAsync),
        new("get_goals",
            "Savings goals with target, amount saved, progress and target date.",
            Schema(),
            _ => GetGoals()),
        new("get_tax_summary",
            "Income tax picture for the current financial year: taxable income by head, estimated tax, capital gains, and home-loan deductions (Section 24(b) interest, 80C principal).",
            Schema(),
            _ => GetTax()),
        new("get_market_data",
            "Live market data from the app's price service: stock/ETF quotes by ticker, a currency exchange rate, or today's gold and silver rates per gram in India.",
            Schema(
                P("symbols", "string", "Comma-separated tickers, e.g. 'MSFT,INFY.NS'"),
                P("fx", "string", "Currency pair, e.g. 'USD/INR'"),
                P("metals", "boolean", "Include gold and silver rates")),
            GetMarketData),
        new("web_search",
            "Search the internet for facts the app does not hold: rates, rules, limits, news, fund details. Never put the user's amounts, names or account numbers in the query.",
            Schema(P("query", "string", "Search query", required: true)),
            WebSearch),
        new("open_web_page",
            "Read the text of a web page found by web_search, when its snippet is not enough.",
            Schema(P("url", "string", "The page URL", required: true)),
            OpenWebPage),
        new("propose_transaction",
            "Prepare one transaction for the user to confirm in the add dialog (nothing is saved until they press Save).",
            Schema(
                P("account", "string", "Account name", required: true),
                P("date", "string", "yyyy-MM-dd", required: true),
                P("amount", "number", "Amount in rupees, positive", required: true),
                P("direction", "string", "Money out (expense) or in (income)", required: true, @enum: ["out", "in"]),
                P("description", "string", "Merchant or description", required: true),
                P("category", "string", "Category name")),
            a => With(sp => AddTransactionAsync(sp, a))),
        new("propose_import",
            "Prepare several transactions read from pasted text or an attached file for the import review " +
            "screen (nothing is saved until the user commits). Give every row.",
            ImportSchema(),
            a => With(sp => ImportAsync(a, sp))),
        new("propose_recategorize",
            "Prepare moving every transaction of a merchant to a category, for the user to confirm.",
            Schema(
                P("merchant", "string", "Merchant text to match, e.g. 'swiggy'", required: true),
                P("category", "string", "Target category", required: true)),
            a => With(sp => RecategorizeAsync(a, sp))),
        new("propose_trade",
            "Prepare a buy or sell of a stock or ETF for the user to confirm.",
            Schema(
                P("account", "string", "Broker account name", required: true),
                P("symbol", "string", "Ticker", required: true),
                P("side", "string", "buy or sell", required: true, @enum: ["buy", "sell"]),
                P("quantity", "number", "Units", required: true),
                P("price", "number", "Price per unit in the security's currency", required: true),
                P("date", "string", "yyyy-MM-dd", required: true)),
            a => With(sp => AddTradeAsync(sp, a))),
        new("propose_mark_bill_paid",
            "Prepare marking a scheduled bill as paid, for the user to confirm.",
            Schema(
                P("bill", "string", "Bill description, e.g. 'electricity'", required: true),
                P("date", "string", "Paid on, yyyy-MM-dd")),
            ProposeMarkBillPaid),
    ];

    private static JsonObject ImportSchema()
    {
        var row = Schema(
            P("date", "string", "yyyy-MM-dd", required: true),
            P("description", "string", "As written", required: true),
            P("amount", "number", "Positive amount", required: true),
            P("direction", "string", "out for money spent (Dr, debit, withdrawal, debited, spent); in for money received (Cr, credit, deposit, credited, refund, cashback)", required: true, @enum: ["out", "in"]),
            P("category", "string", "Category if obvious"));
        var schema = Schema(P("account", "string", "Account the rows belong to, if known"));
        // Schema only builds flat properties, so the per-row schema is nested by hand as the items
        // of a "rows" array, and "rows" is added to required afterwards. Missing checks only
        // top-level names: an empty rows array passes, and the row-level required flags are not
        // enforced there.
        schema["properties"]!["rows"] = new JsonObject
        {
            ["type"] = "array",
            ["description"] = "Every transaction found",
            ["items"] = row,
        };
        ((JsonArray)schema["required"]!).Add("rows");
        return schema;
    }

    // Users type names from their own screen, which is rarely the row's
    // exact spelling. An exact match wins first, then a name that contains
    // the asked text or is contained in it.
    private static bool Same(string name, string asked) =>
        name.Contains(asked, StringComparison.OrdinalIgnoreCase)
        || asked.Contains(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// First tries a case-insensitive exact match, then the first row, in source order, whose name
    /// contains the asked text or is contained in it. For example, "Savings" picks a row named
    /// "Savings" if there is one, and otherwise the first of "Joint Savings" and "Savings Old".
    /// Returns null when nothing matches.
    /// </summary>
    private static T? Pick<T>(IEnumerable<T> items, Func<T, string> name, string asked) where T : class
    {
        // Materialised once, so the two passes do not enumerate the source twice.
        var rows = items.ToList();
        return rows.FirstOrDefault(x => name(x).Equals(asked, StringComparison.OrdinalIgnoreCase))
            ?? rows.FirstOrDefault(x => Same(name(x), asked));
    }

    /// <summary>
    /// Returns the household's category and account names, each sorted. The two queries are awaited
    /// one after the other, because an EF Core context does not allow concurrent operations.
    /// </summary>
    private async Task<(List<string> Categories, List<string> Accounts)> NamesAsync(ITeldaRexDbContext db)
    {
        var categories = await db.Categories.AsNoTracking()
            .Where(c => c.HouseholdId == Hh).Select(c => c.Name).OrderBy(n => n).ToListAsync();
        var accounts = await db.Accounts.AsNoTracking()
            .Where(x => x.HouseholdId == Hh).Select(x => x.Name).OrderBy(n => n).ToListAsync();
        return (categories, accounts);
    }

    /// <summary>
    /// Who is in the household, by full name, so a question about one
    /// person's accounts or insurance can be answered.
    /// </summary>
    public Task<string?> HouseholdContextAsync() =>
        With<string?>(async sp =>
        {
            var db = sp.GetRequiredService<ITeldaRexDbContext>();
            var members = await db.Members.Where(m => m.HouseholdId == Hh)
                .Select(m => new { m.Id, FullName = m.DisplayName })
                .ToListAsync();
            // Members with a blank display name are left out of the list of holders.
            var named = members.Where(m => !string.IsNullOrWhiteSpace(m.FullName)).ToList();
            // Null when there are no members or none has a saved name.
            if (named.Count == 0) return null;
            var holders = named.Select(m => m.FullName!).ToList();
            // With three members and two names saved, the reply names those two and says that
            // another member's full name is still needed.
            if (named.Count < members.Count)
                return "The household has more members without a saved full name; ask for theirs before "
                    + "naming them, since an account in their name is only found by their full name. "
                    + "So far: " + string.Join(", ", holders) + ".";
            return "The household's members: " + string.Join(", ", holders) + ".";
        });
}
