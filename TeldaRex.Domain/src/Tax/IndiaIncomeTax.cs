using System.Globalization;
using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Tax;

/// <summary>
/// The Indian individual income-tax engine.
///
/// Models:
///  • Gross total income → deductions → total income → slab tax
///  • Regime selection: Old (with deductions) or New (lower slabs, standard deduction, rebate u/s 87A)
///  • Special-rate incomes — capital gains (equity STCG/LTCG, other LTCG) — taxed OUTSIDE the slab schedule;
///    the unused basic exemption is set off against them.
///  • Current-year capital losses set off against gains; what cannot be absorbed is reported.
///  • Surcharge, cess, rebate; equity-LTCG §112A exemption.
/// </summary>
public static class IndiaIncomeTax
{
    private static readonly IndiaTaxRules From2025 = new(
        FromYear: 2025,
        NewSlabs: new[] { (400_000m, 0.00m), (800_000m, 0.05m), (1_200_000m, 0.10m), (1_600_000m, 0.15m), (2_000_000m, 0.20m), (2_400_000m, 0.25m), (decimal.MaxValue, 0.30m) },
        NewStandardDeduction: 75_000m,
        NewRebateIncomeLimit: 1_200_000m,
        NewRebateMax: 60_000m,
        OldStandardDeduction: 50_000m,
        OldRebateIncomeLimit: 500_000m,
        OldRebateMax: 12_500m,
        EquityLtcgExemption: 125_000m,
        EquityLtcgRate: 0.125m,
        EquityStcgRate: 0.20m,
        OtherLtcgRate: 0.125m,
        Cess: 0.04m);

    /// Rules for years before FY 2025-26: lower new-regime slab thresholds, rebate cutoff and rebate max.
    private static readonly IndiaTaxRules From2024 = From2025 with
    {
        FromYear = 2024,
        NewSlabs = new[] { (300_000m, 0.00m), (700_000m, 0.05m), (1_000_000m, 0.10m), (1_200_000m, 0.15m), (1_500_000m, 0.20m), (decimal.MaxValue, 0.30m) },
        NewRebateIncomeLimit = 700_000m,
        NewRebateMax = 25_000m,
    };

    /// <summary>Rule set effective for a FY.</summary>
    public static IndiaTaxRules RulesFor(FinancialYear year) => year.StartYear >= 2025 ? From2025 : From2024;

    /// <summary>Compute tax for a defined regime (rules resolved from the year).</summary>
    public static TaxComputation Compute(TaxInputs input, TaxRegimeChoice regime, FinancialYear year) =>
        Compute(input, regime, RulesFor(year));

    /// <summary>Compute tax for a defined regime with explicit rules (lean / testable core).</summary>
    public static TaxComputation Compute(TaxInputs input, TaxRegimeChoice regime, IndiaTaxRules rules)
    {
        var steps = new List<TaxLine>();

        // Capital-gains-in-special-rate and losses.
        var slabCg = input.SlabCapitalGains;
        var equityStcg = input.EquityStcg;
        var equityLtcg = input.EquityLtcg;
        var otherLtcg = input.OtherLtcg;

        // Pool current-year losses: short-term losses and long-term losses separately.
        var shortTermLossRemaining = Math.Max(0, -slabCg) + Math.Max(0, -equityStcg);
        // Long-term losses are pooled on their own because they may only be set off against
        // long-term gains; short-term losses (slab and equity STCG) share one pool.
        var longTermLossRemaining = Math.Max(0, -equityLtcg) + Math.Max(0, -otherLtcg);
        slabCg = Math.Max(0, slabCg);
        equityStcg = Math.Max(0, equityStcg);
        equityLtcg = Math.Max(0, equityLtcg);
        otherLtcg = Math.Max(0, otherLtcg);

        // Short-term losses set off against any gain; long-term losses only against long-term gains.
        shortTermLossRemaining = Absorb(ref slabCg, shortTermLossRemaining);
        // Order matters: the short-term pool is spent on slab gains first, then equity STCG, then
        // other LTCG, and equity LTCG last, so the §112A exemption keeps as much equity LTCG as
        // possible to shield.
        shortTermLossRemaining = Absorb(ref equityStcg, shortTermLossRemaining);
        shortTermLossRemaining = Absorb(ref otherLtcg, shortTermLossRemaining);
        shortTermLossRemaining = Absorb(ref equityLtcg, shortTermLossRemaining);
        // The long-term pool runs after the short-term one and again leaves equity LTCG for last.
        longTermLossRemaining = Absorb(ref otherLtcg, longTermLossRemaining);
        longTermLossRemaining = Absorb(ref equityLtcg, longTermLossRemaining);

        // Salary head: standard deduction reduces salary first.
        var standardDeduction = input.Salary > 0
            ? Math.Min(input.Salary, regime == TaxRegimeChoice.New ? rules.NewStandardDeduction : rules.OldStandardDeduction)
            : 0m;
        var netSalary = input.Salary - standardDeduction;

        // House property: 30% standard deduction on net annual rent.
        var netRent = input.Rent * (1 - 0.30m);

        // Other sources (interest, dividends, other incomes).
        var otherSources = input.Interest + input.Dividends + input.OtherIncome;

        // Deductions and special rates are applied to the non-negative, post-set-off gain buckets.
        var gross = netSalary + netRent + input.Business + otherSources + slabCg + equityStcg + equityLtcg + otherLtcg;

        if (standardDeduction > 0) steps.Add(new TaxLine("Standard deduction on salary", -standardDeduction, null));
        if (input.Rent > 0) steps.Add(new TaxLine("30% of rent (house property)", -(input.Rent * 0.30m), null));

        // Deductions — Old regime only (Chapter VI-A + savings interest).
        var deductionLines = new List<TaxLine>();
        var totalDeductions = 0m;
        if (regime == TaxRegimeChoice.Old)
        {
            // The copy keeps the caller's dictionary unchanged and makes section names match
            // case-insensitively.
            var claimed = new Dictionary<string, decimal>(input.Deductions, StringComparer.OrdinalIgnoreCase);
            // From age 60, 80TTB applies to all interest; below that, 80TTA applies to savings
            // interest only.
            var savingsSectionTarget = input.Age >= 60 ? "80TTB" : "80TTA";
            var savingsAmount = input.Age >= 60 ? input.Interest : input.SavingsInterest;
            // The interest deduction is added only when it was not claimed explicitly, so an
            // explicit claim wins.
            if (savingsAmount > 0 && !claimed.ContainsKey(savingsSectionTarget))
                claimed[savingsSectionTarget] = savingsAmount;

            // Sorting by key gives the deduction lines a stable order.
            foreach (var (key, amount) in claimed.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key))
            {
                // Sections with no entry in OldCaps are not capped.
                var cap = IndiaTaxRules.OldCaps.TryGetValue(key, out var c) ? c : decimal.MaxValue;
                var allowed = Math.Min(amount, cap);
                deductionLines.Add(new TaxLine(key, allowed, allowed < amount ? $"capped at {Money(cap)}" : null));
                totalDeductions += allowed;
            }

            // Deductions cannot exceed the income outside the special-rate buckets.
            totalDeductions = Math.Min(totalDeductions, Math.Max(0, gross - equityStcg - equityLtcg - otherLtcg));
        }

        var totalIncome = Math.Max(0, gross - totalDeductions);
        var normalIncome = Math.Max(0, totalIncome - equityStcg - equityLtcg - otherLtcg);

        var slabs = regime == TaxRegimeChoice.New ? rules.NewSlabs : rules.OldSlabs(input.Age);
        // The first slab ceiling is taken as the basic exemption.
        var exemptionAmt = slabs[0].Item1;
        var unusedExemption = Math.Max(0, exemptionAmt - normalIncome);

        // The unused basic exemption is set off against special-rate income: STCG first, then other LTCG,
        // then equity LTCG above the §112A exemption.
        var stcgRemaining = equityStcg;
        // The §112A exemption comes off before the basic-exemption set-off. For example, 200,000
        // of equity LTCG leaves 75,000 taxable under the 2025 rules.
        var ltcgTaxable = Math.Max(0, equityLtcg - rules.EquityLtcgExemption);
        var otherRemaining = otherLtcg;
        unusedExemption = Absorb(ref stcgRemaining, unusedExemption);
        unusedExemption = Absorb(ref otherRemaining, unusedExemption);
        Absorb(ref ltcgTaxable, unusedExemption);

        var slabTax = SlabTax(normalIncome, slabs);
        var stcgTax = stcgRemaining * rules.EquityStcgRate;
        var ltcgTax = ltcgTaxable * rules.EquityLtcgRate;
        var otherLtcgTax = otherRemaining * rules.OtherLtcgRate;

        var rebate = 0m;
        if (regime == TaxRegimeChoice.New)
        {
            // If total income is within the limit, the rebate is the full amount up to the max.
            // Above it, marginal relief caps slab tax at the excess over the limit. For example,
            // normal income of 1,210,000 under the 2025 slabs gives slab tax of 61,500, an excess
            // of 10,000 and a rebate of 51,500.
            if (totalIncome <= rules.NewRebateIncomeLimit) rebate = Math.Min(slabTax, rules.NewRebateMax);
            else if (normalIncome > rules.NewRebateIncomeLimit) rebate = Math.Max(0, slabTax - (normalIncome - rules.NewRebateIncomeLimit));
        }
        else if (totalIncome <= rules.OldRebateIncomeLimit)
        {
            // The old-regime rebate covers slab tax, equity STCG and other LTCG, but not equity
            // LTCG tax.
            rebate = Math.Min(slabTax + stcgTax + otherLtcgTax, rules.OldRebateMax);
        }

        var tax = slabTax + stcgTax + ltcgTax + otherLtcgTax - rebate;
        var surchargeRate = rules.SurchargeRate(totalIncome, regime);
        var marginalSlabRate = SlabRateAt(normalIncome, slabs);
        var specialRateTax = stcgTax + ltcgTax + otherLtcgTax + input.Dividends * marginalSlabRate;
        // Tax that comes from special-rate income and dividends has its surcharge rate held to at
        // most 15%; the rest of the tax takes the full rate.
        var surcharge = surchargeRate == 0 ? 0 : Math.Max(0, tax - specialRateTax) * surchargeRate +
                        Math.Min(specialRateTax, tax) * Math.Min(surchargeRate, IndiaTaxRules.CappedSurcharge);
        var cess = (tax + surcharge) * rules.Cess;

        return new TaxComputation(regime)
        {
            GrossTotalIncome = Round(gross),
            Deductions = Round(totalDeductions),
            TotalIncome = Round(totalIncome),
            NormalIncome = Round(normalIncome),
            SlabTax = Round(slabTax),
            EquityStcgTax = Round(stcgTax),
            EquityLtcgTax = Round(ltcgTax),
            OtherLtcgTax = Round(otherLtcgTax),
            Rebate = Round(rebate),
            Surcharge = Round(surcharge),
            Cess = Round(cess),
            TotalTax = Math.Round(Math.Max(0, tax + surcharge + cess) / 10m, MidpointRounding.AwayFromZero) * 10m,
            EquityLtcgExempted = Math.Min(equityLtcg, rules.EquityLtcgExemption),
            UnabsorbedLoss = Round(shortTermLossRemaining + longTermLossRemaining),
            DeductionLines = deductionLines,
            Steps = steps,
        };
    }

    /// <summary>Compare Old vs New on the same inputs and surface the cheaper.</summary>
    public static (TaxComputation Cheaper, TaxComputation Other) Compare(TaxInputs input, FinancialYear year)
    {
        var newRegime = Compute(input, TaxRegimeChoice.New, year);
        var oldRegime = Compute(input, TaxRegimeChoice.Old, year);
        // On a tie, the new regime is reported as the cheaper one.
        return oldRegime.TotalTax < newRegime.TotalTax ? (oldRegime, newRegime) : (newRegime, oldRegime);
    }

    /// Cumulative-slab progression. Each tuple is (cumulative ceiling, rate); once income is at or below
    /// the previous ceiling we stop adding tax.
    private static decimal SlabTax(decimal income, IReadOnlyList<(decimal, decimal)> slabs)
    {
        var tax = 0m;
        var prev = 0m;
        foreach (var (ceiling, rate) in slabs)
        {
            // Slabs must be sorted by ascending ceiling. For example, 500,000 under the 2025 slabs
            // pays 5% on 100,000, which is 5,000.
            if (income <= prev) break;
            var slice = Math.Min(income, ceiling) - prev;
            tax += slice * rate;
            prev = ceiling;
        }
        return tax;
    }

    /// <summary>The marginal (top) slab rate for a given normal slab income — for the surcharge proration.</summary>
    public static decimal SlabRateAt(decimal income, IReadOnlyList<(decimal, decimal)> slabs) =>
        slabs.FirstOrDefault(s => income <= s.Item1).Item2;

    /// Absorb a non-negative bucket against an available amount; returns the amount remaining.
    private static decimal Absorb(ref decimal bucket, decimal available)
    {
        // The bucket must be non-negative; at most the whole bucket is used, and the rest of the
        // available amount is returned.
        var absorbed = Math.Min(bucket, available);
        bucket -= absorbed;
        return available - absorbed;
    }

    private static decimal Round(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);
    private static string Money(decimal v) => "₹" + v.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));
}
