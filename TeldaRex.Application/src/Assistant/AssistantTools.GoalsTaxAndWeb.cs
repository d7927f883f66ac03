/*
 * Exposes the Assistant's tools for savings goals, the tax position, market prices, web search and
 * page reading, plus a proposal to mark a bill paid. The tools run through With, resolve services
 * from the provider it hands them, and return anonymous objects passed to Out. The web tools check
 * webEnabled before anything else, and OpenWebPage also screens the address itself. The bill tool
 * changes no saved data. It appends an Open AssistantProposal to Proposals, which the user
 * confirms later.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Pricing;
using TeldaRex.Application.Properties;
using TeldaRex.Application.Savings;
using TeldaRex.Application.TaxReturns;
using TeldaRex.Contracts;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

/// <summary>
/// Everything the Assistant may look at or act on. A tool reads data the user could
/// see already (goals, the tax picture, market rates); writes are proposals, never
/// saves — the conversation can only prepare them for the user to confirm.
/// </summary>
public sealed partial class AssistantTools
{
    /// <summary>
    /// These options write property names in lower snake_case, so TotalSaved becomes total_saved.
    /// They leave out null properties rather than writing null. They also write non-ASCII text such
    /// as the ellipsis unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The en-IN culture formats numbers with Indian digit grouping.
    /// </summary>
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>The shape of every tool, for the provider's function-calling API.</summary>
    public static IReadOnlyList<AssistantTool> Definitions { get; } = new AssistantTools(null!, Guid.Empty, default, false).All;

    // ---- goals & tax ---------------------------------------------------------

    private Task<string> GetGoals() => With(async sp =>
    {
        // Reads the savings summary for the household Hh.
        var summary = await sp.GetRequiredService<ISavingsGoalService>().GetSummaryAsync(Hh);
        // to_go is clamped at zero once a goal is overfunded. months_at_plan is only set when a
        // positive monthly plan exists and the target is not yet reached. It rounds up: a target
        // of 100000 with 40000 saved at 7000 a month gives 60000/7000 = 8.57, reported as 9.
        // percent turns a Progress of 0.4 into 40.
        return Out(new
        {
            total_saved = R(summary.TotalSaved),
            total_target = R(summary.TotalTarget),
            goals = summary.Goals.Select(g => new
            {
                name = g.Name,
                saved = R(g.Saved),
                target = R(g.Target),
                to_go = R(Math.Max(0, g.Target - g.Saved)),
                percent = Math.Round(g.Progress * 100, 0),
                months_at_plan = g.PlannedMonthly is > 0 && g.Target > g.Saved
                    ? (int?)Math.Ceiling((g.Target - g.Saved) / g.PlannedMonthly.Value) : null,
                target_date = g.TargetDate,
                complete = g.IsComplete,
                planned_monthly = g.PlannedMonthly is { } p ? (decimal?)R(p) : null,
            }),
        });
    });

    /// <summary>
    /// Combines three sources: the tax centre's current-year income lines, the newest portfolio tax
    /// year for equity gains, and home-loan tax rows when that service is registered.
    /// </summary>
    private Task<string> GetTax() => With(async sp =>
    {
        var tax = await sp.GetRequiredService<TaxCenterService>().GetCurrentPositionAsync(Hh);
        var portfolio = await sp.GetRequiredService<PortfolioAnalyticsService>().GetSummaryAsync(Hh);

        // loanSection stays null when no IHomeLoanTaxService is registered.
        var loanSection = (object?)null;
        // GetService returns null for an unregistered service where GetRequiredService would
        // throw, so the home-loan part is optional.
        var loanTax = sp.GetService<TeldaRex.Application.Loans.IHomeLoanTaxService>();
        if (loanTax is not null)
        {
            var report = await loanTax.GetAsync(Hh, Today);
            // The note is only added when nothing has been claimed under section 24 yet and
            // interest paid before possession exists. Otherwise it is null.
            loanSection = report.In(report.Current).Select(x => new
            {
                loan = x.Loan.LoanName,
                year = x.Row.Year.Label,
                projected = x.Row.Projected,
                interest_paid = R(x.Row.InterestPaid),
                principal_paid = R(x.Row.PrincipalPaid),
                interest_before_possession = R(x.Row.PreConstructionInterestToDate),
                section_24_claimed = R(x.Row.Section24Claimed),
                section_80c_claimed = R(x.Row.Section80CClaimed),
                completed = x.Loan.Completion,
                completion_expected = x.Loan.CompletionExpected,
                note = x.Row.Section24Claimed == 0 && x.Row.PreConstructionInterestToDate > 0
                    ? "Interest paid before possession is pooled and claimed in five equal parts from the year of possession." : null,
            }).ToList();
        }

        // Takes the tax year with the highest FyStartYear. With no tax years this is null and
        // equity_gains becomes null.
        var latestYear = portfolio.TaxYears
            .OrderByDescending(t => t.FyStartYear).FirstOrDefault();
        return Out(new
        {
            financial_year = tax.FinancialYearLabel,
            has_data = tax.HasData,
            income_lines = tax.Lines.Select(l =>
                new { code = l.Code, name = l.Name, income = R(l.Income), rate = l.RateLabel, tax = R(l.Tax) }),
            taxable_income = R(tax.TotalTaxableIncome),
            estimated_tax = R(tax.EstimatedTax),
            equity_gains = latestYear is null ? null : new
            {
                short_term = R(latestYear.EquityStcg),
                long_term = R(latestYear.EquityLtcg),
                taxable_long_term = R(latestYear.EquityLtcgTaxable),
            },
            home_loans = loanSection,
        });
    });

    /// <summary>
    /// Each of the three sections stays null unless its own argument asks for it, so one call can
    /// fetch any mix of quotes, an FX rate and metal rates.
    /// </summary>
    private Task<string> GetMarketData(JsonElement a) => With(async sp =>
    {
        var prices = sp.GetRequiredService<IPriceClient>();
        object? quotes = null, fx = null, metals = null;

        var symbols = Str(a, "symbols");
        if (symbols is { Length: > 0 })
        {
            // Splits on commas and spaces and upper-cases each symbol, so "tcs, infy" becomes
            // ["TCS", "INFY"].
            var wanted = symbols.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().ToUpperInvariant()).ToList();
            var result = await prices.GetEquitiesAsync(wanted);
            // percent_change is null when the previous close is missing or zero, which avoids
            // dividing by zero. A price of 105 against a close of 100 gives 5.00.
            quotes = result.Select(q => new
            {
                symbol = q.Symbol,
                price = q.Price,
                currency = q.Currency,
                previous_close = q.PreviousClose,
                percent_change = q.PreviousClose is { } p && p != 0
                    ? (decimal?)Math.Round((q.Price - p) * 100 / p, 2) : null,
                as_of = q.AsOf,
                stale = q.IsStale,
            });
        }

        var pair = Str(a, "fx");
        if (pair is { Length: > 0 })
        {
            // "USD/INR", "USD-INR" or "USD INR".
            var parts = pair.Split(['/', '-', ' '], StringSplitOptions.RemoveEmptyEntries);
            // Only a pair of exactly two codes is looked up. Input like "USD/INR/EUR" leaves fx
            // null.
            if (parts.Length == 2)
            {
                var rate = await prices.GetFxRateAsync(parts[0].ToUpperInvariant(), parts[1].ToUpperInvariant());
                fx = new { pair = $"{parts[0].ToUpperInvariant()}/{parts[1].ToUpperInvariant()}", rate };
            }
        }

        var metalFlag = Str(a, "metals");
        // Only the exact strings "true" and "True" turn metals on. "TRUE" or "yes" leave it null.
        if (metalFlag == "true" || metalFlag == "True")
        {
            var client = sp.GetRequiredService<IMetalRateClient>();
            var gold = await client.GetGoldRatesAsync();
            var silver = await client.GetSilverRatesAsync();
            // Null-conditional reads let a missing gold or silver response come out as null
            // fields. as_of comes from the gold rate's date only.
            metals = new
            {
                gold_per_gram_24k = gold?.Latest?.Rate24K,
                gold_per_gram_22k = gold?.Latest?.Rate22K,
                silver_per_gram = silver?.Latest?.RatePerGram,
                as_of = gold?.Latest?.Date,
            };
        }

        return Out(new { quotes, fx, metals });
    });

    /// <summary>
    /// Returns explanatory text rather than failing, so the model can tell the user why nothing was
    /// found.
    /// </summary>
    private Task<string> WebSearch(JsonElement a) => With(async sp =>
    {
        if (!webEnabled)
            return Out(new { result = "Web search is turned off in Settings. Answer from what the app holds, or say it needs the web." });

        // Strip amounts and account numbers first: only the cleaned query string leaves the device.
        var query = WebQueryGuard.Clean(Str(a, "query") ?? "");
        // A query made only of amounts or account numbers cleans down to nothing and is never
        // sent.
        if (query.Length == 0)
            return Out(new { result = "The query was empty once amounts and account numbers were taken out." });

        var results = await sp.GetRequiredService<IPriceClient>().SearchWebAsync(query, 5);
        // A null result means the search could not run, which is different from a search that
        // found nothing.
        if (results is null)
            return Out(new { result = "Web search is not available right now." });

        // Official sources first — the model is told to prefer them and to cite the source and date.
        return Out(new
        {
            query = results.Query,
            results = results.Results.OrderBy(r => Official(r.Url) ? 0 : 1).Select(r => new
            {
                site = Host(r.Url),
                official = Official(r.Url),
                title = r.Title,
                url = r.Url,
                snippet = r.Snippet,
                age = r.Age,
            }),
            guidance = "Answer only from these snippets and name the source and its date. If they do not state the answer, open_web_page the most official result; if that does not either, say you could not confirm it.",
        });
    });

    private static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.Replace("www.", "") : "";

    internal static bool Official(string url)
    {
        var h = Host(url);
        return h.EndsWith(".gov.in", StringComparison.OrdinalIgnoreCase)
            || h.EndsWith(".nic.in", StringComparison.OrdinalIgnoreCase)
            || h.EndsWith("rbi.org.in", StringComparison.OrdinalIgnoreCase)
            || h.EndsWith("sebi.gov.in", StringComparison.OrdinalIgnoreCase)
            || h.EndsWith("amfiindia.com", StringComparison.OrdinalIgnoreCase)
            || h.EndsWith("npscra.nsdl.co.in", StringComparison.OrdinalIgnoreCase)
            || h.EndsWith(".bank.in", StringComparison.OrdinalIgnoreCase)
            || h is "sbi.co.in" or "kotak.com" or "onlinesbi.sbi" or "icicibank.com"
                     or "hdfcbank.com" or "axisbank.com" or "nseindia.com" or "bseindia.com"
                     or "indiapost.gov.in";
    }

    /// <summary>
    /// The checks run in order: web enabled, an absolute http or https URL, then an address that
    /// passes IsSafeAddress. Only after all three is the page fetched.
    /// </summary>
    private Task<string> OpenWebPage(JsonElement a) => With(async sp =>
    {
        if (!webEnabled) return Out(new { result = "Web search is turned off in Settings." });

        if (!Uri.TryCreate(Str(a, "url") ?? "", UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
            return Out(new { result = "Not a web address." });

        // Some sites take the figures in the question as route, page or query-string parameters.
        // Look at the address itself, not just the words around it.
        if (!WebQueryGuard.IsSafeAddress(uri))
            return Out(new { result = "That address carries figures that must not leave the device. Answer from the search results instead." });

        var page = await sp.GetRequiredService<IPriceClient>().FetchWebPageAsync(uri.AbsoluteUri);
        if (page is null)
            return Out(new { url = uri.AbsoluteUri, result = "The page could not be read." });
        // Caps page text at 4000 characters and appends an ellipsis when it was cut.
        var text = page.Text.Length > 4000 ? page.Text[..4000] + " …" : page.Text;
        // page.Url and page.Title take their property names from the projection.
        return Out(new { page.Url, page.Title, text });
    });

    // ---- proposals -----------------------------------------------------------

    private string Prepared(string kind, string title, JsonObject arguments)
    {
        // Stores the arguments as a JSON string in an Open proposal. The user later sees it and
        // confirms it.
        Proposals.Add(new AssistantProposal(kind, title, arguments.ToJsonString(), ProposalState.Open));
        return Out(new
        {
            result = "prepared",
            title,
            note = "Shown to the user to confirm; nothing has been saved yet.",
        });
    }

    private Task<string> ProposeMarkBillPaid(JsonElement a) => With(async sp =>
    {
        // Only pending bills are considered, sorted by due date. Both Pick and the fallback list
        // see the earliest bills first.
        var bills = (await sp.GetRequiredService<TeldaRex.Application.ScheduledTransactions.IScheduledTransactionService>()
            .ListAsync(Hh)).Where(b => b.Status == ScheduledTransactionStatus.Pending).OrderBy(b => b.DueDate).ToList();
        var bill = Pick(bills, b => b.Description, Str(a, "bill"));
        // On no match, the tool returns the pending descriptions so the model can retry with one
        // of them.
        if (bill is null) return Out(new { result = $"There is no pending bill like '{Str(a, "bill")}'.", pending = bills.Select(b => b.Description) });

        // The amount is stored as its absolute value. The due date is written as invariant
        // yyyy-MM-dd, so the text does not depend on the current culture.
        var args = new JsonObject
        {
            ["bill_id"] = bill.Id.ToString(),
            ["bill"] = bill.Description,
            ["amount"] = Math.Abs(bill.Amount),
            ["due"] = bill.DueDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        };
        // The payment date is optional and is only added when the arguments supply one.
        if (Date(a, "date") is { } d) args["date"] = d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return Prepared("mark_bill_paid",
            $"Mark {bill.Description} ({Inr(bill.Amount)}, due {bill.DueDate:d MMM}) paid", args);
    });
}
