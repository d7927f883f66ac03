/*
 * Answers the assistant's questions about accounts, net worth, stock grants, budgets, investments,
 * tax lots, loans and insurance. Each tool runs its work through With, which hands it a service
 * provider; the tool resolves one or two services, queries them for Hh with
 * CancellationToken.None, and passes an anonymous object to Out. The property names of those
 * objects are therefore what the model reads. Tools that take a JsonElement read optional
 * arguments with Str and fall back to defaults when they are missing. Merchant is a separate
 * static helper that shortens counterparty keys.
 */
namespace TeldaRex.Application.Assistant;

using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Assets;
using TeldaRex.Application.Budgeting;
using TeldaRex.Application.Loans;
using TeldaRex.Application.Insurance;
using TeldaRex.Application.StockPlans;
using TeldaRex.Domain.Enums;

/// <summary>
/// The assistant's tools. Every one of them takes arguments the model extracted from the question,
/// scopes its query to the signed-in household, and returns compact JSON — the figures, already
/// summed.
/// </summary>
public sealed partial class AssistantTools
{
    /// <summary>
    /// Balance is LatestValue when that is present, otherwise CashBalance. The three credit fields
    /// stay null for accounts without a CreditLimit. Available credit is limit minus used with no
    /// clamp: a limit of 100000 with 35000 used gives 65000.
    /// </summary>
    private Task<string> GetAccounts() => With(async sp =>
    {
        var accounts = await sp.GetRequiredService<IAccountService>().ListAsync(Hh, CancellationToken.None);
        return Out(new
        {
            accounts = accounts.Select(a => new
            {
                name = a.Name, type = a.Type.ToString(), holder = a.HolderName, currency = a.Currency,
                balance = R(a.LatestValue ?? a.CashBalance),
                creditLimit = a.CreditLimit is { } limit ? R(limit) : (decimal?)null,
                creditUsed = a.CreditLimit is null ? (decimal?)null : R(a.CreditUsed),
                creditAvailable = a.CreditLimit is { } cap ? R(cap - a.CreditUsed) : (decimal?)null,
            }),
        });
    });

    /// <summary>
    /// Asset classes are listed largest first. Percent is guarded against a zero total, so a class
    /// of 250000 out of 1000000 shows 25.0. Because each share is rounded on its own, the shares
    /// need not add up to exactly 100.
    /// </summary>
    private Task<string> GetNetWorth() => With(async sp =>
    {
        var nw = await sp.GetRequiredService<NetWorthService>().GetSummaryAsync(Hh, CancellationToken.None);
        return Out(new
        {
            asOf = Today,
            total = R(nw.Total),
            byAssetClass = nw.ByAssetClass.OrderByDescending(s => s.Value).Select(s => new
            {
                assetClass = Label(s.AssetClass), value = R(s.Value),
                percent = nw.Total == 0 ? 0 : Math.Round(s.Value * 100 / nw.Total, 1),
            }),
            trend = nw.Trend.TakeLast(13).Select(p => new { asOf = p.AsOf, value = R(p.Value) }),
        });
    });

    /// <summary>A readable merchant name from a counterparty key: the first two words that are
    /// neither too short, all digits, nor a payment rail such as UPI or NEFT.</summary>
    public static string Merchant(string key)
    {
        // For example, "UPI/ACME STORES/98765" splits into UPI, ACME, STORES and 98765. UPI is
        // dropped as a rail and 98765 as all digits, which leaves "ACME STORES". The rail check is
        // case-sensitive, so a lowercase "upi" is kept.
        var words = key.Split([' ', '/', '-', '*'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2 && !w.All(char.IsDigit)
                        && w is not ("UPI" or "PAYMENT" or "POS" or "NEFT" or "IMPS"))
            .ToList();
        // When every word is filtered out, the key is returned unchanged instead of an empty name.
        return words.Count > 0 ? string.Join(' ', words.Take(2)) : key;
    }

    private Task<string> GetGrants() => With(async sp =>
    {
        var grants = await sp.GetRequiredService<IStockGrantService>().ListAsync(Hh, Today, CancellationToken.None);

        return Out(new
        {
            grants = grants.Select(g => new
            {
                company = g.CompanyName, symbol = g.Symbol, grantNumber = g.GrantNumber, grantDate = g.GrantDate,
                totalUnits = g.TotalUnits, vestedUnits = g.VestedUnits, unvestedUnits = g.UnvestedUnits,
                forfeitedUnits = g.ForfeitedUnits, status = g.Status.ToString(),
                nextVest = g.NextVest is { } v ? new { date = v.Date, units = v.Units } : null,
                vests = g.Vests.Select(v => new { date = v.Date, units = v.Units, status = v.Status.ToString(), shares = v.Status == VestStatus.Vested ? v.NetShares : (decimal?)null }),
            }),
        });
    });

    private Task<string> GetBudgets(JsonElement a) => With(async sp =>
    {
        // Any period that starts with "y", in any case ("y", "year", "Yearly"), selects Yearly.
        // Everything else, including a missing argument, selects Monthly.
        var period = (Str(a, "period") ?? "monthly").StartsWith("y", StringComparison.OrdinalIgnoreCase)
            ? BudgetPeriod.Yearly
            : BudgetPeriod.Monthly;

        var summary = await sp.GetRequiredService<IBudgetService>().GetAsync(Hh, period, Today);
        return Out(new
        {
            period = period.ToString().ToLowerInvariant(), summary.From, summary.To,
            overallLimit = R(summary.OverallLimit), overallSpent = R(summary.OverallSpent), summary.OverallIsOver,
            budgets = summary.Lines.Where(l => l.HasLimit || l.Spent > 0).Select(l => new
            {
                category = l.Name, limit = R(l.Limit), spent = R(l.Spent), remaining = R(l.Remaining), over = l.IsOver,
            }),
        });
    });

    private Task<string> GetInvestments(JsonElement a) => With(async sp =>
    {
        // An unrecognised market falls through the switch to all holdings but is echoed back as
        // given. Because it is not "all", manual stays null in that case.
        string market = (Str(a, "market") ?? "all").ToLowerInvariant();
        var summary = await sp.GetRequiredService<PortfolioAnalyticsService>().GetSummaryAsync(Hh, CancellationToken.None);
        var holdings = await sp.GetRequiredService<EquityQueryService>().GetHoldingsAsync(Hh, CancellationToken.None);
        // Market placement rests only on currency: INR holdings count as India, and any other
        // currency counts as international.
        Func<HoldingView, bool> india = h => h.Currency == "INR";
        IEnumerable<HoldingView> picked = market switch { "india" => holdings.Where(india), "international" => holdings.Where(h => !india(h)), _ => holdings };
        // Manual assets are listed only for the "all" market, since they carry no currency to
        // place them in India or abroad. Otherwise "manual" is null.
        var manual = market == "all"
            ? (await sp.GetRequiredService<IManualAssetService>().ListAsync(Hh, CancellationToken.None))
                .Select(m => new { name = m.Name, kind = Label(m.AssetClass), value = R(m.LatestValue) })
                .ToList()
            : null;
        // The filtered holdings are materialised once, so the count, the three sums and the
        // ordered rows all come from the same list.
        var shown = picked.ToList();
        return Out(new
        {
            totals = new
            {
                market, holdingCount = shown.Count,
                invested = R(shown.Sum(h => h.InvestedInr)), marketValue = R(shown.Sum(h => h.MarketValueInr)),
                unrealizedGain = R(shown.Sum(h => h.UnrealizedInr)),
                note = "Totals of the holdings listed below; quote these rather than adding the rows.",
            },
            portfolio = new
            {
                invested = R(summary.Invested), marketValue = R(summary.MarketValue),
                unrealizedGain = R(summary.UnrealizedGain), realizedGainThisFy = R(summary.RealizedGainThisFy),
                xirrPercentPa = summary.Xirr is { } x ? Math.Round(x * 100, 1) : (double?)null,
            },
            holdings = shown.OrderByDescending(h => h.MarketValueInr).Select(h => new
            {
                symbol = h.Symbol, name = h.Name, account = h.AccountName, currency = h.Currency,
                quantity = Math.Round(h.Quantity, 4), investedInr = R(h.InvestedInr),
                marketValueInr = R(h.MarketValueInr), unrealizedInr = R(h.UnrealizedInr),
                gainPercent = h.InvestedInr == 0 ? 0 : Math.Round(h.UnrealizedInr * 100 / h.InvestedInr, 1),
            }),
            manual,
        });
    });

    private Task<string> GetLots(JsonElement a) => With(async sp =>
    {
        // The symbol is trimmed and upper-cased before matching.
        string symbol = (Str(a, "symbol") ?? "").Trim().ToUpperInvariant();
        var equity = sp.GetRequiredService<EquityQueryService>();
        var holdings = await equity.GetHoldingsAsync(Hh, CancellationToken.None);
        // An exact symbol match wins. Otherwise the first holding whose symbol starts with the
        // text, or whose name contains it, is taken. Only one holding is ever chosen.
        var h = holdings.FirstOrDefault(x => x.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
            ?? holdings.FirstOrDefault(x => x.Symbol.StartsWith(symbol, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(symbol, StringComparison.OrdinalIgnoreCase));
        if (h is null)
        {
            // When nothing matches, the reply lists every held symbol so the model can ask again
            // with a valid one.
            return Out(new { note = $"No holding matches '{symbol}'.", holdings = holdings.Select(x => x.Symbol) });
        }

        // Lots are fetched for the matched holding's account only. The same symbol held in another
        // account is not included.
        var lots = await equity.GetOpenLotsAsync(Hh, h.AccountId, h.Symbol, ct: CancellationToken.None);
        return Out(new
        {
            symbol = h.Symbol, account = h.AccountName, h.Currency,
            lots = lots.Select(l => new
            {
                bought = l.AcquiredDate, quantity = Math.Round(l.Quantity, 4), costPrice = Math.Round(l.UnitCostNative, 2),
                priceNow = l.PriceNative is { } p ? Math.Round(p, 2) : (decimal?)null,
                unrealized = l.UnrealizedNative is { } u ? Math.Round(u, 0) : (decimal?)null,
                longTerm = l.IsLongTerm,
            }),
        });
    });

    private Task<string> GetLoans() => With(async sp =>
    {
        var loans = await sp.GetRequiredService<ILoanService>().ListAsync(Hh, Today, CancellationToken.None);

        return Out(new
        {
            loans = loans.Select(l => new
            {
                loan = l.Name, lender = l.Lender, status = l.Status.ToString(),
                property = l.PropertyName, sanctioned = R(l.Sanctioned), disbursed = R(l.Disbursed), undisbursed = R(Math.Max(0, l.Sanctioned - l.Disbursed)), outstanding = R(l.Outstanding),
                ratePercent = l.RatePercent, phase = l.Phase.ToString(), currentEmi = R(l.CurrentEmi),
                next = l.Next is { } next ? new { dueDate = next.DueDate, amount = R(next.Amount), interest = R(next.Interest), principal = R(next.Principal) } : null,
                emiStart = l.EmiStart, projectedClosure = l.ProjectedClosure, monthsRemaining = l.MonthsRemaining,
                totalPrincipalRepaid = R(l.PrincipalRepaid), totalInterestPaid = R(l.InterestPaid), interestThisFy = R(l.InterestThisYear),
            }),
        });
    });

    private Task<string> GetInsurance() => With(async sp =>
    {
        var svc = sp.GetRequiredService<IInsurancePolicyService>();

        var list = await svc.ListAsync(Hh, CancellationToken.None);
        // Cover totals are taken from the service, not summed from the listed policies, and are
        // fetched after the list on the same service instance.
        var totals = await svc.CoverTotalsAsync(Hh, CancellationToken.None);

        return Out(new
        {
            lifeCover = R(totals.LifeCover),
            healthCover = R(totals.HealthCover),
            annualPremium = R(totals.AnnualPremium),
            policies = list.Select(p => new
            {
                name = p.PlanName,
                category = p.Category.ToString(),
                insurer = p.InsurerName,
                policyNumber = p.PolicyNumber,
                heldBy = p.MemberName,
                sumAssured = p.SumAssured is { } s ? R(s) : (decimal?)null,
                premium = R(p.PremiumAmount),
                frequency = p.PremiumFrequency.ToString(),
                nextPremiumDue = p.NextPremiumDueDate,
                ends = p.EndDate,
                matures = p.MaturityDate,
                status = p.Status.ToString(),
                hasDocuments = p.DocumentCount > 0,
            }),
        });
    });
}
