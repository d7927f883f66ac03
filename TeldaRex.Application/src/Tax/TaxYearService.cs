/*
 * Works out one person's Indian income-tax year from the household's stored records, reading
 * through the shared database context and taking "today" from the injected clock. It lists the
 * people and financial years that can be planned. While a year is still running, it projects
 * salary, rent and interest to the year's end. It turns security trades into realised capital
 * gains and foreign dividends by replaying lots first-in first-out in rupees. Household choices
 * are stored as treatment, adjustment and plan rows, and the gain calculation reads the treatments
 * back. Monthly plan snapshots are kept, and a filed return can later be set beside the last
 * snapshot taken before its year ended.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Loans;
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;
using TeldaRex.Domain.Tax;

namespace TeldaRex.Application.Tax;

/// <summary>One person's financial year of Indian income tax — the tax that is about to fall due.</summary>
public sealed partial class TaxYearService(ITeldaRexDbContext db, IHomeLoanTaxService homeLoanTax, TimeProvider clock)
{
    /// <summary>The category that savings-account interest is filed under.</summary>
    private const string SavingsInterest = "Savings account interest";

    /// <summary>The category whose debits are income tax paid.</summary>
    private const string IncomeTaxCategory = "Income tax";

    /// <summary>The category that contributions to retirement funds are filed under.</summary>
    private const string RetirementSavings = "PPF, EPF & NPS";

    /// <summary>
    /// Taken from the injected TimeProvider's local time, so the current financial year and every
    /// age follow that clock rather than the machine's.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(clock.GetLocalNow().Date);

    // ---- the people ---------------------------------------------------------------------------

    /// <summary>
    /// The people a plan can be drawn up for: the household's members, "Self" first.
    /// </summary>
    /// <remarks>
    /// The household's own person is always listed. Any other member is listed only when they hold an account.
    /// </remarks>
    public async Task<IReadOnlyList<TaxPerson>> PeopleAsync(Guid householdId, CancellationToken ct = default)
    {
        // All of the household's members are loaded once; the filtering and ordering below run in
        // memory.
        var members = await db.Members.Where(m => m.HouseholdId == householdId).ToListAsync(ct);

        // The ids of members who own at least one account; a hash set keeps the per-member check
        // cheap.
        var owners = (await db.Accounts
                .Where(a => a.HouseholdId == householdId)
                .Select(a => a.MemberId)
                .Distinct()
                .ToListAsync(ct))
            .ToHashSet();

        // This can be null only when the household has no members at all.
        var self = SelfOf(members);

        // Self sorts first under key 0 and the rest follow by display name; ages are taken at the
        // end of the current financial year. Self always passes the filter, so the list is empty
        // only when there are no members, and then the single "You" entry with no id and no age
        // stands in.
        return members
            .Where(m => m.Id == self?.Id || owners.Contains(m.Id))
            .OrderBy(m => m.Id == self?.Id ? 0 : 1)
            .ThenBy(m => m.DisplayName)
            .Select(m => new TaxPerson(m.Id, m.DisplayName, AgeAt(m.DateOfBirth, FinancialYear.Of(Today).End)))
            .DefaultIfEmpty(new TaxPerson(null, "You", null))
            .ToList();
    }

    // ---- the year -----------------------------------------------------------------------------

    /// <summary>Every financial year there is anything to tax for, newest first.</summary>
    public async Task<IReadOnlyList<FinancialYear>> YearsAsync(Guid householdId, Guid? memberId, CancellationToken ct = default)
    {
        // The person's accounts, including any unowned accounts when the person is Self (see
        // AccountsOfAsync).
        var accounts = await AccountsOfAsync(householdId, memberId, ct);

        // The cast to a nullable date makes MinAsync return null instead of throwing when there
        // are no transactions, and falling back to Today still yields the current year.
        var first = await db.Transactions
            .Where(t => t.HouseholdId == householdId && accounts.Contains(t.AccountId))
            .MinAsync(t => (DateOnly?)t.PostedDate, ct)
            ?? Today;

        var current = FinancialYear.Of(Today);
        var from = FinancialYear.Of(first);

        // Returns are keyed by assessment year, which starts one year after the financial year it
        // assesses, so subtracting one gives the financial year's start.
        var filed = await db.TaxReturns
            .Where(r => r.HouseholdId == householdId)
            .Select(r => r.AssessmentYearStart - 1)
            .ToListAsync(ct);

        // The sorted set drops years that are both filed and inside the range. For example, a
        // first transaction three years back gives four consecutive years, plus any earlier year
        // with a return.
        var starts = new SortedSet<int>(filed);
        for (var y = from.StartYear; y <= current.StartYear; y++) starts.Add(y);

        // Reversing the ascending set puts the newest year first.
        return starts.Reverse().Select(y => new FinancialYear(y)).ToList();
    }

    /// <summary>
    /// Carries a head's figure to the year's end while the year is still running.
    /// </summary>
    private static (decimal Projected, string? Noted) Project(TaxHead head, List<TaxItem> items, decimal soFar,
        bool isCurrent, int monthsGone, FinancialYear year, DateOnly today)
    {
        // Only the running year is projected, and a head with nothing so far stays at zero with no
        // note.
        if (!isCurrent || soFar == 0) return (soFar, null);

        switch (head)
        {
            case TaxHead.Salary:
            {
                // The average monthly salary so far is carried on from the last month paid.
                var salaries = items.Where(i => !i.AdjustmentId.HasValue && i.Counted > 0).ToList();
                // Hand-entered adjustments and non-positive items are left out, and distinct
                // calendar months are counted, so two payments in one month count as one month.
                var months = salaries.Select(i => (i.Date.Year, i.Date.Month)).Distinct().Count();

                if (months == 0) return (soFar, null);

                // For example, three paid months totalling 300,000 give 100,000 a month.
                var monthly = salaries.Sum(i => i.Counted) / months;
                var lastMonthPaid = salaries.Max(i => i.Date);
                // This counts whole months between the last paid month and the year's end month.
                // If the last salary fell in November and year.End falls in the following March:
                // 1×12 + 3 − 11 = 4, which adds 400,000 to the example above. If the last payment
                // fell in the end month, the result is zero and nothing is added.
                var monthsAhead = (year.End.Year - lastMonthPaid.Year) * 12 + year.End.Month - lastMonthPaid.Month;

                return (soFar + monthly * monthsAhead,
                        $"{Rupees(monthly)} a month for {monthsAhead} more {(monthsAhead == 1 ? "month" : "months")}");
            }

            // Rent and interest are scaled linearly from the recorded items, without adjustments,
            // while the note still rides on soFar.
            case TaxHead.Rent:
            case TaxHead.Interest:
            {
                // Carried on at the pace the recorded items have set so far this year.
                var recorded = items.Where(i => !i.AdjustmentId.HasValue).Sum(i => i.Counted);

                // A full year has nothing left to add.
                if (recorded == 0 || monthsGone >= 12) return (soFar, null);

                // For example, 40,000 recorded after 4 months adds 40,000 × 8 / 4 = 80,000.
                return (soFar + recorded * (12 - monthsGone) / monthsGone,
                        $"at this year's pace for {12 - monthsGone} more months");
            }

            // The other heads are not projected.
            default:
                // Heads other than salary, rent and interest come back unchanged with no note.
                return (soFar, null);
        }
    }

    /// <summary>
    /// The share of a realised capital gain that income tax takes, by head.
    /// </summary>
    private static decimal RateWeight(TaxHead head) => head switch
    {
        TaxHead.EquityShort => 0.20m,        // 111A
        TaxHead.SlabGains => 0.30m,          // slab rate, taken at the top slab
        _ => 0.125m,                         // 112 / 112A
    };

    /// <summary>
    /// Every class other than the three named ones, including the slab class, lands in SlabGains.
    /// </summary>
    private static TaxHead HeadOf(GainClass c) => c switch
    {
        GainClass.EquityShort => TaxHead.EquityShort,
        GainClass.EquityLong => TaxHead.EquityLong,
        // A long-term gain on anything other than equity is taxed at 12.5%, not at slab rate.
        GainClass.OtherLong => TaxHead.OtherLong,
        // Short-term gains on anything other than equity are taxed at slab rate.
        _ => TaxHead.SlabGains,
    };

    /// <summary>
    /// Totals one chosen figure across the views of one head; the result is zero when none match.
    /// </summary>
    private static decimal Sum(IEnumerable<TaxHeadView> heads, TaxHead head, Func<TaxHeadView, decimal> pick) =>
        heads.Where(h => h.Head == head).Sum(pick);

    /// <summary>
    /// What the given investment accounts realised in a year, as <see cref="TaxItem"/>s.
    /// </summary>
    /// <remarks>
    /// Lots are replayed first-in first-out. Each sale is valued at its own exchange rate to the rupee. Each lot
    /// is costed at the rate it was bought at. For a security not priced in rupees, its dividends are added as
    /// well.
    /// </remarks>
    private async Task<List<TaxItem>> GainsAsync(Guid householdId, List<Guid> accounts,
        FinancialYear year, DateOnly asOf, List<TaxTreatment> treatments, CancellationToken ct)
    {
        // Every trade up to asOf is loaded, not just this year's, because the FIFO replay needs
        // the full buy history to cost each sale. The joins bring in the security and the
        // account's name.
        var trades = await db.SecurityTransactions
            .Where(t => t.HouseholdId == householdId && accounts.Contains(t.AccountId) && t.TradeDate <= asOf)
            .Join(db.Securities, t => t.SecurityId, s => s.Id, (t, s) => new { t, s })
            .Join(db.Accounts, x => x.t.AccountId, a => a.Id, (x, a) => new { x.t, x.s, AccountName = a.Name })
            .ToListAsync(ct);

        // Exempt claims are keyed by sale id. SetExemptAsync removes earlier claims before adding
        // one, so each sale has at most one claim stored.
        var exempt = treatments
            .Where(t => t.SecurityTransactionId != null && t.Kind == TaxTreatmentKind.Exempt)
            .ToDictionary(t => t.SecurityTransactionId!.Value);

        // The latest word on whether a fund is equity-oriented.
        var fundKinds = treatments
            .Where(t => t.SecurityId != null && (t.Kind == TaxTreatmentKind.EquityFund || t.Kind == TaxTreatmentKind.DebtFund))
            .GroupBy(t => t.SecurityId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.ModifiedUtc).First().Kind);

        // Gains and foreign dividends from every holding are collected here.
        var items = new List<TaxItem>();

        // A holding is one security in one account, so the same security held in two accounts is
        // replayed and costed separately.
        foreach (var holding in trades.GroupBy(x => (x.t.AccountId, x.t.SecurityId)))
        {
            // All rows in a group share the same security and account, so the first row stands for
            // them.
            var security = holding.First().s;
            var accountName = holding.First().AccountName;

            // Ordering by date and then by Id makes the replay deterministic. legs[i] is built
            // from txns[i], and the index lookup for the sale relies on that.
            var txns = holding.Select(x => x.t).OrderBy(t => t.TradeDate).ThenBy(t => t.Id).ToList();
            // Each transaction becomes one leg for the lot engine, keeping the same position in
            // the list.
            var legs = txns.Select(LotEngineKeys.ToLeg).ToList();

            // A blank currency counts as rupees; only a non-empty code other than INR marks the
            // security as foreign.
            var foreign = !string.IsNullOrWhiteSpace(security.Currency)
                          && !security.Currency.Equals("INR", StringComparison.OrdinalIgnoreCase);

            // Each lot-creating trade (buy, bonus, RSU vest or ESPP purchase) records its own rate
            // to the rupee, keyed by lot id.
            var lotFx = txns
                .Where(t => t.Type is TradeType.Buy or TradeType.Bonus or TradeType.VestRsu or TradeType.EsppPurchase)
                .ToDictionary(LotEngineKeys.LotIdOf, FxToInr);
            // The average of the lot rates is the fallback for a sale or lot without its own rate;
            // with no lots it is 1.
            var avgFx = lotFx.Count > 0 ? lotFx.Values.Average() : 1m;

            // A stored fund-kind record wins. Otherwise anything that is not a mutual fund or ETF
            // counts as equity, and a fund or ETF counts as equity only when CapitalGainRules
            // judges its name equity-oriented.
            var equity = fundKinds.TryGetValue(security.Id, out var kind)
                ? kind == TaxTreatmentKind.EquityFund
                : security.Kind is not (SecurityKind.MutualFund or SecurityKind.Etf)
                  || CapitalGainRules.LooksEquityOriented(security.Name);

            // The replay result for this holding; it is only read below when the replay succeeds.
            LotReplayResult replay;
            try
            {
                // The engine replays every leg of the holding in order and yields its realised
                // gains.
                replay = FifoLotEngine.Replay(legs);
            }
            catch (Exception)
            {
                // A holding whose replay throws is skipped entirely, including its foreign
                // dividends further down.
                continue;
            }

            // Only sales dated inside the year and not after asOf count. Grouping by the sale leg
            // gathers the lots that one sale consumed.
            foreach (var bySale in replay.RealizedGains
                         .Where(g => year.Contains(g.SellDate) && g.SellDate <= asOf)
                         .GroupBy(g => g.Sale))
            {
                // The sale is found by reference among the legs, and the same index picks out its
                // transaction; with no key, or no match, the average rate applies.
                var index = bySale.Key is null ? -1 : legs.FindIndex(l => ReferenceEquals(l, bySale.Key));
                var sale = index >= 0 ? txns[index] : null;
                // The sale transaction's own rate values its proceeds; without a matched sale the
                // holding's average rate is used.
                var saleFx = sale is null ? avgFx : FxToInr(sale);

                // Proceeds are converted at the sale's rate and cost at the lot's own buy rate, so
                // currency movement counts as gain. For example, proceeds of 1,000 at 83 against a
                // cost of 800 at 75 give 83,000 − 60,000 = 23,000.
                var parts = bySale
                    .Select(g => (
                        Class: CapitalGainRules.Classify(security.Kind, security.Currency, equity, g.AcquiredDate, g.SellDate),
                        Gain: g.Proceeds * saleFx - g.CostBasis * lotFx.GetValueOrDefault(g.LotId, avgFx),
                        Bought: g.AcquiredDate,
                        Quantity: g.Quantity))
                    .ToList();

                // With a claim but no amount, the whole positive gain of this sale is exempt.
                var treatment = sale is not null ? exempt.GetValueOrDefault(sale.Id) : null;
                var exemptLeft = treatment is null ? 0m : treatment.Amount ?? parts.Where(p => p.Gain > 0).Sum(p => p.Gain);
                // The note reads "Exempt", followed by " u/s " and the section only when a
                // non-empty section was given.
                var exemptNote = treatment is null
                    ? null
                    : "Exempt" + (treatment.Section is { Length: > 0 } section ? " u/s " + section : "");

                // Long-term gains take the exemption first.
                foreach (var part in parts.OrderBy(p => p.Class is GainClass.EquityLong or GainClass.OtherLong ? 0 : 1))
                {
                    // Each part takes at most its own gain, and losses take nothing. For example,
                    // a 50,000 exemption over a long part of 30,000 and a short part of 40,000
                    // leaves the long part at 0 counted and the short part at 20,000.
                    var exempted = Math.Min(exemptLeft, Math.Max(0m, part.Gain));
                    exemptLeft -= exempted;

                    // Days held run from the lot's acquisition to the sale date.
                    var held = bySale.Key.Date.DayNumber - part.Bought.DayNumber;

                    // The id joins the sale id, the buy date and the class so that parts of one
                    // sale stay apart. The shown gain is rounded, and the counted gain is net of
                    // the exemption. The last two flags mark a fund or ETF and a long-term gain.
                    items.Add(new TaxItem(
                        $"sale:{sale?.Id}:{part.Bought:yyyyMMdd}:{part.Class}",
                        HeadOf(part.Class),
                        bySale.Key.Date,
                        $"Sold {part.Quantity:0.####} {security.Name}",
                        $"{accountName} · bought {part.Bought:d MMM yyyy} · held {Held(held)}",
                        Math.Round(part.Gain, 0),
                        Math.Round(part.Gain - exempted, 0),
                        null,
                        sale?.Id,
                        security.Id,
                        null,
                        exempted > 0 ? exemptNote : null,
                        security.Kind is SecurityKind.MutualFund or SecurityKind.Etf,
                        part.Class is GainClass.EquityLong or GainClass.OtherLong));
                }
            }

            // Only securities not priced in rupees add their dividends here.
            if (foreign)
            {
                foreach (var dividend in txns.Where(t => t.Type == TradeType.Dividend && year.Contains(t.TradeDate) && t.TradeDate <= asOf))
                {
                    // The dividend's Quantity is taken as its amount in the security's currency
                    // and converted at that trade's rate.
                    var amount = Math.Round(dividend.Quantity * FxToInr(dividend), 0);

                    items.Add(new TaxItem(
                        "div:" + dividend.Id,
                        TaxHead.Dividends,
                        dividend.TradeDate,
                        "Dividend · " + security.Name,
                        accountName,
                        amount,
                        amount,
                        null,
                        dividend.Id,
                        security.Id,
                        null,
                        null,
                        false,
                        false));
                }
            }
        }

        // Holdings whose replay failed contribute nothing to this list.
        return items;
    }

    /// <summary>
    /// A month is taken as 30 days and a year as 365. For example, 20 gives "20d", 45 gives "1m
    /// 15d", and 400 gives "1y 1m".
    /// </summary>
    private static string Held(int days)
    {
        if (days < 365)
        {
            if (days < 30) return $"{days}d";
            return $"{days / 30}m {days % 30}d";
        }

        return $"{days / 365}y {days % 365 / 30}m";
    }

    // ---- what the household decides -----------------------------------------------------------

    /// <summary>Marks a transaction as not taxable, or takes that mark away.</summary>
    public async Task SetNotTaxableAsync(Guid householdId, Guid transactionId, bool notTaxable, string? note = null, CancellationToken ct = default)
    {
        // Any earlier mark is removed first, so at most one remains, and passing false simply
        // clears it.
        var existing = await db.TaxTreatments
            .Where(t => t.HouseholdId == householdId && t.TransactionId == transactionId && t.Kind == TaxTreatmentKind.NotTaxable)
            .ToListAsync(ct);
        db.TaxTreatments.RemoveRange(existing);

        if (notTaxable)
        {
            db.TaxTreatments.Add(new TaxTreatment
            {
                HouseholdId = householdId,
                Kind = TaxTreatmentKind.NotTaxable,
                TransactionId = transactionId,
                Note = note,
            });
        }

        // One save commits the removal and the addition together.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Claims a sale's gain as exempt under a section, or withdraws the claim when no section is given.</summary>
    public async Task SetExemptAsync(Guid householdId, Guid saleId, string? section, decimal? amount, string? note = null, CancellationToken ct = default)
    {
        // Earlier claims on this sale are removed first, so a new claim replaces the old one.
        var existing = await db.TaxTreatments
            .Where(t => t.HouseholdId == householdId && t.SecurityTransactionId == saleId && t.Kind == TaxTreatmentKind.Exempt)
            .ToListAsync(ct);
        db.TaxTreatments.RemoveRange(existing);

        // Only a null section withdraws the claim; an empty section still claims, just without
        // "u/s" in the note.
        if (section != null)
        {
            // An amount of zero or less is stored as null, which GainsAsync reads as exempting the
            // sale's whole positive gain.
            db.TaxTreatments.Add(new TaxTreatment
            {
                HouseholdId = householdId,
                Kind = TaxTreatmentKind.Exempt,
                SecurityTransactionId = saleId,
                Section = section,
                Amount = amount is > 0 ? amount : null,
                Note = note,
            });
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Records whether a fund is equity-oriented, or clears the record when none is given.</summary>
    public async Task SetFundKindAsync(Guid householdId, Guid securityId, bool? equity, CancellationToken ct = default)
    {
        // Both equity and debt records are cleared so that switching kinds cannot leave two
        // conflicting rows.
        var existing = await db.TaxTreatments
            .Where(t => t.HouseholdId == householdId && t.SecurityId == securityId
                     && (t.Kind == TaxTreatmentKind.EquityFund || t.Kind == TaxTreatmentKind.DebtFund))
            .ToListAsync(ct);
        db.TaxTreatments.RemoveRange(existing);

        // A null choice leaves no record, and GainsAsync then falls back to its name-based rule.
        if (equity is { } isEquity)
        {
            db.TaxTreatments.Add(new TaxTreatment
            {
                HouseholdId = householdId,
                SecurityId = securityId,
                Kind = isEquity ? TaxTreatmentKind.EquityFund : TaxTreatmentKind.DebtFund,
            });
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>Adds a figure the household enters by hand to a person's tax year.</summary>
    public async Task<TaxAdjustment> AddAdjustmentAsync(Guid householdId, Guid? memberId, FinancialYear year, TaxAdjustmentKind kind,
        decimal amount, string? label, string? section = null, GainClass? gainClass = default, DateOnly? date = default,
        CancellationToken ct = default)
    {
        // Zero is rejected, but negative amounts pass.
        if (amount == 0) throw new ArgumentException("Enter an amount.", nameof(amount));
        // A deduction must name its section.
        if (kind == TaxAdjustmentKind.Deduction && string.IsNullOrWhiteSpace(section))
            throw new ArgumentException("Say which section the deduction is under.", nameof(section));

        // The label defaults to the kind's name. Only capital-gain adjustments carry a gain class,
        // defaulting to the slab class; all other kinds store null.
        var row = new TaxAdjustment
        {
            HouseholdId = householdId,
            MemberId = memberId,
            TaxYearStart = year.StartYear,
            Kind = kind,
            Amount = amount,
            Label = string.IsNullOrWhiteSpace(label) ? kind.ToString() : label.Trim(),
            Section = section?.Trim(),
            GainClass = kind == TaxAdjustmentKind.CapitalGain ? gainClass ?? GainClass.Slab : (GainClass?)null,
            Date = date,
        };

        // The row is saved immediately and returned with whatever the save assigned.
        db.TaxAdjustments.Add(row);
        await db.SaveChangesAsync(ct);
        return row;
    }

    /// <summary>
    /// Deletes a hand-entered figure, scoped to the household.
    /// </summary>
    public async Task RemoveAdjustmentAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var row = await db.TaxAdjustments.FirstOrDefaultAsync(a => a.HouseholdId == householdId && a.Id == id, ct);
        // A missing id, or one from another household, is silently ignored.
        if (row is null) return;

        db.TaxAdjustments.Remove(row);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Chooses the regime a person's year is planned under; null leaves the choice open.</summary>
    public async Task SetRegimeAsync(Guid householdId, Guid? memberId, FinancialYear year, TaxRegimeChoice? regime, CancellationToken ct = default)
    {
        // There is one plan row per household, member and year; it is created on first use and
        // updated after that.
        var plan = await db.TaxYearPlans.FirstOrDefaultAsync(
            p => p.HouseholdId == householdId && p.MemberId == memberId && p.TaxYearStart == year.StartYear, ct);

        if (plan is null)
        {
            db.TaxYearPlans.Add(new TaxYearPlan
            {
                HouseholdId = householdId,
                MemberId = memberId,
                TaxYearStart = year.StartYear,
                Regime = regime,
            });
        }
        else
        {
            // Only the regime is changed on an existing plan.
            plan.Regime = regime;
        }

        // The new or updated plan row is committed here.
        await db.SaveChangesAsync(ct);
    }

    // ---- the plan as it stood -----------------------------------------------------------------

    public static TaxPlanFigures FiguresOf(TaxYearView v) => new(
        v.Projected.Salary, v.Projected.Rent, v.Projected.Business, v.Projected.Interest, v.Projected.Dividends,
        v.Projected.OtherIncome, v.Projected.EquityStcg, v.Projected.EquityLtcg, v.Projected.SlabCapitalGains,
        v.Projected.OtherLtcg, v.Plan.Deductions, v.Plan.TotalIncome, v.Plan.TotalTax, v.New.TotalTax, v.Old.TotalTax,
        v.Chosen.ToString(), v.Tds, v.TaxPaid);

    /// <summary>Keeps one snapshot of the plan per month, updated only when its figures change.</summary>
    private async Task KeepSnapshotAsync(Guid householdId, Guid? memberId, bool isSelf, TaxYearView view, CancellationToken ct)
    {
        // The key is the first day of AsOf's month, so every view within one month shares a
        // snapshot.
        var month = new DateOnly(view.AsOf.Year, view.AsOf.Month, 1);
        // Figures are compared through their serialised JSON text to detect a change.
        var json = JsonSerializer.Serialize(FiguresOf(view));

        // For Self, a row stored without a member also matches.
        var row = await db.TaxPlanSnapshots.FirstOrDefaultAsync(
            s => s.HouseholdId == householdId && s.TaxYearStart == view.Year.StartYear && s.Month == month
              && (s.MemberId == memberId || (isSelf && s.MemberId == null)), ct);

        if (row is null)
        {
            db.TaxPlanSnapshots.Add(new TaxPlanSnapshot
            {
                HouseholdId = householdId,
                MemberId = memberId,
                TaxYearStart = view.Year.StartYear,
                Month = month,
                FiguresJson = json,
            });
        }
        else
        {
            // When nothing changed, the method returns without saving.
            if (row.FiguresJson == json) return;
            row.FiguresJson = json;
        }

        // Saves either the new row or the changed figures.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The monthly snapshots of a person's plan for a year, oldest first.</summary>
    public async Task<IReadOnlyList<(DateOnly Month, TaxPlanFigures Figures)>> PlansAsync(Guid householdId, Guid? memberId, FinancialYear year, CancellationToken ct = default)
    {
        // Self is resolved from all members, the same way the other lookups do it.
        var self = SelfOf(await db.Members.Where(m => m.HouseholdId == householdId).ToListAsync(ct));
        // Self also covers the case where no member is passed.
        var isSelf = !memberId.HasValue || memberId == self?.Id;

        // The member filter matches KeepSnapshotAsync's, so Self also sees snapshots stored
        // without a member.
        var rows = await db.TaxPlanSnapshots
            .Where(s => s.HouseholdId == householdId && s.TaxYearStart == year.StartYear
                     && (s.MemberId == memberId || (isSelf && s.MemberId == null)))
            .OrderBy(s => s.Month)
            .ToListAsync(ct);

        // Each stored JSON text is read back into figures; a null result is asserted away.
        return rows.Select(r => (r.Month, JsonSerializer.Deserialize<TaxPlanFigures>(r.FiguresJson)!)).ToList();
    }

    // ---- the returns filed --------------------------------------------------------------------

    /// <summary>The return filed for a person's year: their own, or for the household's own person one filed without a member.</summary>
    public async Task<TaxReturn?> ReturnAsync(Guid householdId, Guid? memberId, FinancialYear year, CancellationToken ct = default)
    {
        // Members are loaded only to decide whether the person is Self.
        var members = await db.Members.Where(m => m.HouseholdId == householdId).ToListAsync(ct);
        var self = SelfOf(members);
        // No member, or the Self member's id, counts as Self.
        var isSelf = !memberId.HasValue || memberId == self?.Id;

        // The return for a financial year carries the assessment year that follows it.
        var returns = await db.TaxReturns
            .Where(r => r.HouseholdId == householdId && r.AssessmentYearStart == year.StartYear + 1)
            .ToListAsync(ct);

        // An exact member match wins; for Self, a return with no member or with Self's id is the
        // fallback.
        return returns.FirstOrDefault(r => r.MemberId == memberId && memberId.HasValue)
               ?? (isSelf ? returns.FirstOrDefault(r => !r.MemberId.HasValue || r.MemberId == self?.Id) : null);
    }

    /// <summary>Sets a filed return beside the plan that was kept for its year.</summary>
    public async Task<TaxYearReviewResult?> ReviewAsync(Guid householdId, Guid? memberId, FinancialYear year, CancellationToken ct = default)
    {
        // There is nothing to review until a return is filed.
        var filed = await ReturnAsync(householdId, memberId, year, ct);
        if (filed is null) return null;

        var plans = await PlansAsync(householdId, memberId, year, ct);
        // The last snapshot taken no later than the year's end is used. When none exists, the
        // default tuple has null figures.
        var kept = plans.LastOrDefault(p => p.Month <= year.End);

        DateOnly? plannedOn;
        TaxPlanFigures figures;
        // Whether a kept snapshot was found decides between stored and freshly computed figures.
        if (kept.Figures is not null)
        {
            plannedOn = kept.Month;
            figures = kept.Figures;
        }
        else
        {
            // Without a snapshot, today's view of the year stands in, and plannedOn stays null.
            figures = FiguresOf(await GetAsync(householdId, memberId, year, ct));
            plannedOn = null;
        }

        // A regime string that does not parse is taken as the new regime.
        var regime = Enum.TryParse<TaxRegimeChoice>(figures.Regime, out var parsed) ? parsed : TaxRegimeChoice.New;
        var rules = IndiaIncomeTax.RulesFor(year);
        // The standard deduction is capped at the salary, so a small salary is reduced to zero
        // rather than below it.
        var standard = figures.Salary > 0
            ? Math.Min(figures.Salary, regime == TaxRegimeChoice.New ? rules.NewStandardDeduction : rules.OldStandardDeduction)
            : 0m;

        // Planned figures are regrouped under the return's headings: 70% of rent, the other-source
        // incomes together, short-term and long-term gains each summed, and TDS plus tax paid as
        // one total.
        var planned = new PlannedYear(
            plannedOn,
            figures.Salary - standard,
            figures.Rent * 0.70m,
            figures.Business,
            figures.Interest + figures.Dividends + figures.OtherIncome,
            figures.EquityStcg + figures.SlabGains,
            figures.EquityLtcg + figures.OtherLtcg,
            figures.TotalIncome,
            figures.Tax,
            figures.TaxNew,
            figures.TaxOld,
            regime,
            figures.Tds + figures.TaxPaid);

        // An unrecognised filed regime maps to null, and TDS and TCS are combined to match the
        // planned side.
        var actual = new FiledYear(
            filed.Regime switch
            {
                TaxRegime.Old => TaxRegimeChoice.Old,
                TaxRegime.New => TaxRegimeChoice.New,
                _ => (TaxRegimeChoice?)null,
            },
            filed.SalaryIncome,
            filed.HousePropertyIncome,
            filed.BusinessProfessionIncome,
            filed.OtherSourcesIncome,
            filed.ShortTermCapitalGains,
            filed.LongTermCapitalGains,
            filed.TotalIncome,
            filed.NetTaxLiability,
            filed.InterestAndFees,
            filed.Tds + filed.Tcs,
            filed.AdvanceTax,
            filed.SelfAssessmentTax,
            filed.RefundDue);

        // Build is told whether the planned side came from a kept snapshot.
        return TaxYearReview.Build(year, planned, kept.Figures is not null, actual, 0m);
    }

    /// <summary>Every return a person has filed, newest first, with what they say over the years.</summary>
    public async Task<(IReadOnlyList<FiledReturnYear>, IReadOnlyList<TaxInsight>)> HistoryAsync(Guid householdId, Guid? memberId, CancellationToken ct = default)
    {
        // Members are loaded only to decide whether the person is Self.
        var members = await db.Members.Where(m => m.HouseholdId == householdId).ToListAsync(ct);
        var self = SelfOf(members);
        // No member, or the Self member's id, counts as Self.
        var isSelf = !memberId.HasValue || memberId == self?.Id;

        // All of the household's returns are loaded, and the filtering happens in memory.
        var returns = await db.TaxReturns.Where(r => r.HouseholdId == householdId).ToListAsync(ct);

        // The member rule is the same as ReturnAsync's. For each assessment year one return is
        // kept, preferring one that carries a member id.
        var years = returns
            .Where(r => (memberId.HasValue && r.MemberId == memberId)
                     || (isSelf && (!r.MemberId.HasValue || r.MemberId == self?.Id)))
            .GroupBy(r => r.AssessmentYearStart)
            .Select(g => g.OrderByDescending(r => r.MemberId.HasValue).First())
            .OrderByDescending(r => r.AssessmentYearStart)
            .Select(r => new FiledReturnYear(
                new FinancialYear(r.AssessmentYearStart - 1),
                r.Regime switch
                {
                    TaxRegime.Old => TaxRegimeChoice.Old,
                    TaxRegime.New => TaxRegimeChoice.New,
                    _ => (TaxRegimeChoice?)null,
                },
                r.FiledOn,
                r.GrossTotalIncome,
                r.TotalDeductions,
                r.TotalIncome,
                r.NetTaxLiability,
                r.InterestAndFees,
                r.Tds,
                r.Tcs,
                r.AdvanceTax,
                r.SelfAssessmentTax,
                r.RefundDue,
                r.BalancePayable,
                r.SalaryIncome,
                r.ShortTermCapitalGains + r.LongTermCapitalGains,
                r.OtherSourcesIncome))
            .ToList();

        // Insights are drawn from the same newest-first list that is returned.
        return (years, TaxHistory.Insights(years));
    }

    // ---- helpers ------------------------------------------------------------------------------

    private async Task<List<Guid>> AccountsOfAsync(Guid householdId, Guid? memberId, CancellationToken ct)
    {
        // The target defaults to Self, and a household with no members also counts as Self.
        var self = SelfOf(await db.Members.Where(m => m.HouseholdId == householdId).ToListAsync(ct));
        var target = memberId ?? self?.Id;
        var isSelf = !target.HasValue || target == self?.Id;

        // Self also owns the accounts that have no member.
        return await db.Accounts
            .Where(a => a.HouseholdId == householdId && (a.MemberId == target || (isSelf && a.MemberId == null)))
            .Select(a => a.Id)
            .ToListAsync(ct);
    }

    /// <summary>The member marked as "Self", or else the first member added.</summary>
    private static Member? SelfOf(IReadOnlyList<Member> members) =>
        members.FirstOrDefault(m => m.Relationship == RelationshipType.Self)
        ?? members.OrderBy(m => m.CreatedUtc).FirstOrDefault();

    /// <summary>
    /// Returns null when no birth date is recorded.
    /// </summary>
    private static int? AgeAt(DateOnly? born, DateOnly on)
    {
        if (born is not { } b) return null;
        // One year is taken off when that year's birthday falls after the given day. For example,
        // someone born in August and measured at a March year end has not yet had that birthday.
        return on.Year - b.Year - (on < b.AddYears(on.Year - b.Year) ? 1 : 0);
    }

    /// <summary>
    /// Rounds to whole rupees and groups digits the Indian way, so 1234567 prints as ₹12,34,567.
    /// Math.Round rounds halves to even.
    /// </summary>
    private static string Rupees(decimal v) =>
        "₹" + Math.Round(v, 0).ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// Maps category names to tax heads, ignoring case.
    /// </summary>
    private static readonly Dictionary<string, TaxHead> IncomeHeads = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Salary"] = TaxHead.Salary,
        ["Interest"] = TaxHead.Interest,
        ["Dividends"] = TaxHead.Dividends,
        ["Rental income"] = TaxHead.Rent,
        ["Business & freelance"] = TaxHead.Business,
    };

    /// <summary>A trade's exchange rate to the rupee, or 1 when none is recorded.</summary>
    internal static decimal FxToInr(SecurityTransaction t) =>
        t.FxRateToInr is { } fx && fx > 0 ? fx : 1m;
}
