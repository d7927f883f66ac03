using Microsoft.EntityFrameworkCore;
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Tax;

namespace TeldaRex.Application.Tax;

public sealed partial class TaxYearService
{
    /// <summary>
    /// One person's year: income by head from the categorised credits, the realised gains and the person's own lines,
    /// so far and projected to the year's end, both regimes on the projection, and the advance-tax dates.
    /// </summary>
    /// <remarks>A year still running keeps its monthly snapshot of the plan.</remarks>
    public async Task<TaxYearView> GetAsync(Guid householdId, Guid? memberId, FinancialYear year, CancellationToken ct = default)
    {
        // Only this household's members are read. When memberId is null, target falls back to the
        // member SelfOf returns, and stays null if there is none.
        var members = await db.Members.Where(m => m.HouseholdId == householdId).ToListAsync(ct);
        var self = SelfOf(members);
        var target = memberId ?? self?.Id;
        // Adjustment lines with no MemberId are counted for the self only, so isSelf decides
        // whether those lines are read.
        var isSelf = !memberId.HasValue || memberId == self?.Id;
        var member = members.FirstOrDefault(m => m.Id == target);
        // With no matching member the person shows as "You". Age is taken at the year's last day,
        // not at asOf.
        var person = new TaxPerson(member?.Id, member?.DisplayName ?? "You", AgeAt(member?.DateOfBirth, year.End));

        var isCurrent = year.Contains(Today);
        // Today inside the year, its last day once it has closed.
        var asOf = Today < year.End ? Today : year.End;
        // April is month 1 and March month 12, the month of AsOf counted.
        var monthsGone = (asOf.Year - year.StartYear) * 12 + asOf.Month - 3;
        var from = year.Start;
        var yearStart = year.StartYear;

        var accounts = await AccountsOfAsync(householdId, memberId, ct);
        var treatments = await db.TaxTreatments.Where(t => t.HouseholdId == householdId).ToListAsync(ct);
        // Only treatments tied to a bank transaction are used here. They zero a credit's counted
        // amount without hiding the credit.
        var notTaxable = treatments.Where(t => t.Kind == TaxTreatmentKind.NotTaxable && t.TransactionId != null)
            .Select(t => t.TransactionId!.Value).ToHashSet();
        var categories = await db.Categories.Where(c => c.HouseholdId == householdId).ToDictionaryAsync(c => c.Id, ct);
        var adjustments = (await db.TaxAdjustments
            .Where(a => a.HouseholdId == householdId && a.TaxYearStart == yearStart && (a.MemberId == target || (isSelf && a.MemberId == null)))
            .ToListAsync(ct)).OrderBy(a => a.CreatedUtc).ToList();
        // Only categorised postings on the chosen accounts, from the year's first day to asOf, so
        // later postings in a running year are left out.
        var txns = await db.Transactions
            .Where(t => t.HouseholdId == householdId && accounts.Contains(t.AccountId) && t.CategoryId != null
                     && t.PostedDate >= from && t.PostedDate <= asOf)
            .Join(db.Accounts, t => t.AccountId, a => a.Id, (t, a) => new { t, AccountName = a.Name })
            .OrderBy(x => x.t.PostedDate)
            .ToListAsync(ct);

        var items = await GainsAsync(householdId, accounts, year, asOf, treatments, ct);
        var payments = new List<TaxPayment>();
        var savingsInterest = 0m;
        var retirement = 0m;

        foreach (var (t, accountName) in txns.Select(x => (x.t, x.AccountName)))
        {
            // A transaction whose category is not among the household's categories is skipped.
            if (categories.GetValueOrDefault(t.CategoryId!.Value) is not { } category) continue;
            var parent = category.ParentId is { } parentId ? categories.GetValueOrDefault(parentId) : null;

            // Only debits count as tax paid or as retirement saving. A credit in either category
            // goes on to the income-head test.
            if (category.Name.Equals(IncomeTaxCategory, StringComparison.OrdinalIgnoreCase) && t.Amount < 0)
                payments.Add(new TaxPayment("tx:" + t.Id, t.PostedDate, t.Description, -t.Amount, false, t.Id, null));
            else if (category.Name.Equals(RetirementSavings, StringComparison.OrdinalIgnoreCase) && t.Amount < 0)
                retirement -= t.Amount;
            // A sub-category counts under its parent's head, e.g. "Base Pay" under Salary.
            else if (IncomeHeads.TryGetValue(category.Name, out var head) || (parent is not null && IncomeHeads.TryGetValue(parent.Name, out head)))
            {
                var excluded = notTaxable.Contains(t.Id);
                // Savings interest matches the category's own name, not its parent's. The same
                // so-far total feeds both the so-far and the projected inputs.
                if (!excluded && category.Name.Equals(SavingsInterest, StringComparison.OrdinalIgnoreCase)) savingsInterest += t.Amount;
                // A not-taxable credit keeps its amount for display but counts 0.
                items.Add(new TaxItem("tx:" + t.Id, head, t.PostedDate, t.Description, accountName + " · " + category.Name,
                    t.Amount, excluded ? 0m : t.Amount, t.Id, Treatment: excluded ? "Not taxable" : null));
            }
        }

        foreach (var a in adjustments)
        {
            if (a.Kind is TaxAdjustmentKind.Tds or TaxAdjustmentKind.TaxPaid)
                payments.Add(new TaxPayment("adj:" + a.Id, a.Date, a.Label, a.Amount, a.Kind == TaxAdjustmentKind.Tds, null, a.Id));

            // A bank credit is pay after TDS, so a TDS line also adds back to the salary to count the gross.
            TaxHead? head = a.Kind switch
            {
                TaxAdjustmentKind.Salary or TaxAdjustmentKind.Tds => TaxHead.Salary,
                TaxAdjustmentKind.Interest => TaxHead.Interest,
                TaxAdjustmentKind.Dividends => TaxHead.Dividends,
                TaxAdjustmentKind.Rent => TaxHead.Rent,
                TaxAdjustmentKind.Business => TaxHead.Business,
                TaxAdjustmentKind.OtherIncome => TaxHead.OtherIncome,
                TaxAdjustmentKind.CapitalGain => HeadOf(a.GainClass ?? GainClass.Slab),
                _ => null,
            };
            if (head is { } h)
                items.Add(new TaxItem("adj:" + a.Id, h, a.Date ?? asOf, a.Label,
                    a.Kind == TaxAdjustmentKind.Tds ? "TDS, added back to the gross" : "your line", a.Amount, a.Amount,
                    AdjustmentId: a.Id, LongTerm: a.GainClass is GainClass.EquityLong or GainClass.OtherLong));
        }

        var heads = items.GroupBy(i => i.Head).OrderBy(g => g.Key).Select(g =>
        {
            var list = g.OrderBy(i => i.Date).ToList();
            var soFar = list.Sum(i => i.Counted);
            // A head with no items gets no view. A projection with no note reads "as recorded".
            var (projected, noted) = Project(g.Key, list, soFar, isCurrent, monthsGone, year, asOf);
            return new TaxHeadView(g.Key, soFar, projected, noted ?? "as recorded", list);
        }).ToList();

        // A section the person has a line for is taken from their lines alone.
        var own = adjustments
            .Where(a => a.Kind == TaxAdjustmentKind.Deduction && !string.IsNullOrWhiteSpace(a.Section))
            .GroupBy(a => a.Section!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Amount), StringComparer.OrdinalIgnoreCase);
        // Home-loan figures need a member id. Without one both home-loan lines are zero and
        // dropped.
        var loan = target is { } id
            ? (await homeLoanTax.GetAsync(householdId, Today, ct)).People(year).FirstOrDefault(p => p.MemberId == id)
            : null;
        // An automatic line survives only when it is positive and the person has no own line for
        // that section. For example, an own 80C line of 50,000 drops both automatic 80C lines.
        var autoDeductions = new[]
            {
                new TaxLine("80C", retirement, RetirementSavings),
                new TaxLine("80C", loan?.Section80C ?? 0m, "home loan principal"),
                new TaxLine("24(b)", loan?.Section24 ?? 0m, "home loan interest"),
            }
            .Where(l => l.Amount > 0 && !own.ContainsKey(l.Label))
            .ToList();
        var deductions = new Dictionary<string, decimal>(own, StringComparer.OrdinalIgnoreCase);
        // Two automatic 80C lines add up. For example, 30,000 of retirement saving plus 100,000 of
        // principal gives 80C 130,000.
        foreach (var line in autoDeductions) deductions[line.Label] = deductions.GetValueOrDefault(line.Label) + line.Amount;

        TaxInputs Inputs(Func<TaxHeadView, decimal> pick) => new()
        {
            Salary = Sum(heads, TaxHead.Salary, pick),
            Rent = Sum(heads, TaxHead.Rent, pick),
            Business = Sum(heads, TaxHead.Business, pick),
            Interest = Sum(heads, TaxHead.Interest, pick),
            SavingsInterest = savingsInterest,
            Dividends = Sum(heads, TaxHead.Dividends, pick),
            OtherIncome = Sum(heads, TaxHead.OtherIncome, pick),
            EquityStcg = Sum(heads, TaxHead.EquityShort, pick),
            EquityLtcg = Sum(heads, TaxHead.EquityLong, pick),
            SlabCapitalGains = Sum(heads, TaxHead.SlabGains, pick),
            OtherLtcg = Sum(heads, TaxHead.OtherLong, pick),
            Age = person.Age ?? 0,
            Deductions = deductions,
        };
        var projectedInputs = Inputs(h => h.Projected);

        var newTax = IndiaIncomeTax.Compute(projectedInputs, TaxRegimeChoice.New, year);
        var oldTax = IndiaIncomeTax.Compute(projectedInputs, TaxRegimeChoice.Old, year);
        // The saved plan is matched on the memberId argument, not on target, so a null request
        // reads only a plan stored with a null member.
        var saved = (await db.TaxYearPlans.FirstOrDefaultAsync(
            p => p.HouseholdId == householdId && p.MemberId == memberId && p.TaxYearStart == yearStart, ct))?.Regime;
        // With none saved, the cheaper one; a tie goes to New.
        var chosen = saved ?? (oldTax.TotalTax < newTax.TotalTax ? TaxRegimeChoice.Old : TaxRegimeChoice.New);

        var tds = payments.Where(p => p.IsTds).Sum(p => p.Amount);
        // The year's tax after TDS with only the gains realised by a date: tax on a gain counts from the instalment after the sale.
        decimal AfterTds(DateOnly by)
        {
            // Only the four gain heads are cut at the date. Salary and the other heads keep their
            // projected values.
            decimal Gains(TaxHead h) => heads.Where(x => x.Head == h).SelectMany(x => x.Items).Where(i => i.Date <= by).Sum(i => i.Counted);
            var inputs = projectedInputs with
            {
                EquityStcg = Gains(TaxHead.EquityShort),
                EquityLtcg = Gains(TaxHead.EquityLong),
                SlabCapitalGains = Gains(TaxHead.SlabGains),
                OtherLtcg = Gains(TaxHead.OtherLong),
            };
            return Math.Max(0m, IndiaIncomeTax.Compute(inputs, chosen, year).TotalTax - tds);
        }
        // A payment with no date counts at every date.
        decimal PaidBy(DateOnly by) => payments.Where(p => !p.IsTds && (p.Date ?? by) <= by).Sum(p => p.Amount);

        // The threshold test uses the whole projected liability. Each instalment then uses only
        // the gains realised by its due date.
        var liability = Math.Max(0m, (chosen == TaxRegimeChoice.Old ? oldTax : newTax).TotalTax - tds);
        (DateOnly Due, decimal Share)[] schedule = liability >= 10_000m
            ? [(new(yearStart, 6, 15), 0.15m), (new(yearStart, 9, 15), 0.45m), (new(yearStart, 12, 15), 0.75m), (new(yearStart + 1, 3, 15), 1m)]
            : liability > 0 ? [(year.End, 1m)] : [];
        var instalments = schedule
            .Select(s => new AdvanceTaxInstalment(s.Due, s.Share, Math.Round(AfterTds(s.Due) * s.Share, 0), PaidBy(s.Due)))
            .ToList();

        var view = new TaxYearView(person, year, isCurrent, asOf, heads, Inputs(h => h.SoFar), projectedInputs, newTax, oldTax,
            chosen, saved.HasValue, autoDeductions, adjustments, payments, instalments);

        // A snapshot is kept only while the year is running, never for a closed year.
        if (isCurrent) await KeepSnapshotAsync(householdId, memberId, isSelf, view, ct);
        return view;
    }
}
