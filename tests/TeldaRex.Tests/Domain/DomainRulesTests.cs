/*
 * Checks pure domain calculations against hand-worked figures: Indian income tax by regime and
 * year, loan EMI and replay with a prepayment, FIFO matching of trade lots, XIRR, payment-plan
 * validation, time-ordered version 7 ids and insurance category traits. Each test calls the
 * calculators directly with fixed inputs, with no database or service container, and asserts exact
 * numbers or issue codes.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;
using TeldaRex.Domain.Properties;
using TeldaRex.Domain.Services;
using TeldaRex.Domain.Tax;

namespace TeldaRex.Tests.Domain;

public class DomainRulesTests
{
    [Fact]
    public void Regime_comparison_applies_deductions_only_to_the_old_regime()
    {
        var input = new TaxInputs
        {
            Salary = 1_500_000m,
            Age = 35,
            Deductions = new Dictionary<string, decimal> { ["80C"] = 200_000m, ["80D"] = 25_000m },
        };
        // Compare returns the cheaper result first, so each regime is picked out by its Regime
        // field rather than by position.
        var (cheaper, other) = IndiaIncomeTax.Compare(input, new FinancialYear(2025));
        var @new = cheaper.Regime == TaxRegimeChoice.New ? cheaper : other;
        var old = cheaper.Regime == TaxRegimeChoice.Old ? cheaper : other;

        // New: 1,500,000 - 75,000 = 1,425,000 → 20,000 + 40,000 + 33,750 = 93,750 + 4% cess = 97,500.
        Assert.Equal(97_500m, @new.TotalTax);
        // The new regime reports zero deductions although 80C and 80D were supplied.
        Assert.Equal(0m, @new.Deductions);
        // Old: 80C capped at 150,000; 1,500,000 - 50,000 - 175,000 = 1,275,000 → 112,500 + 82,500 = 195,000 + cess.
        Assert.Equal(175_000m, old.Deductions);
        // 195,000 plus 4% cess of 7,800 gives 202,800.
        Assert.Equal(202_800m, old.TotalTax);
        // The new regime's 97,500 is below the old regime's 202,800, so it comes back as the
        // cheaper one.
        Assert.Equal(TaxRegimeChoice.New, cheaper.Regime);
    }

    [Fact]
    public void Rebate_clears_new_regime_tax_up_to_the_limit()
    {
        var within = IndiaIncomeTax.Compute(new TaxInputs { Salary = 1_275_000m }, TaxRegimeChoice.New, new FinancialYear(2025));
        // The 75,000 standard deduction leaves 1,200,000 taxable, and in the 2025 year the rebate
        // clears all of it.
        Assert.Equal(0m, within.TotalTax);
        var before2025 = IndiaIncomeTax.Compute(new TaxInputs { Salary = 1_275_000m }, TaxRegimeChoice.New, new FinancialYear(2024));
        // The same salary owes tax in 2024, so the rebate limit depends on the year passed in.
        Assert.True(before2025.TotalTax > 0m);
    }

    [Fact]
    public void Surcharge_on_other_long_term_gains_is_held_to_15_percent()
    {
        var year = new FinancialYear(2025);
        var salaryOnly = IndiaIncomeTax.Compute(new TaxInputs { Salary = 30_000_000m }, TaxRegimeChoice.New, year);
        var withGain = IndiaIncomeTax.Compute(new TaxInputs { Salary = 30_000_000m, OtherLtcg = 1_000_000m }, TaxRegimeChoice.New, year);

        // Above 2 crore the surcharge is 25%, but only 15% on the 1,25,000 of tax at 12.5% on the gain.
        Assert.Equal(125_000m, withGain.OtherLtcgTax);
        // 18,750 is 15% of the 125,000 tax on the gain. At the full 25% it would be 31,250.
        Assert.Equal(18_750m, withGain.Surcharge - salaryOnly.Surcharge);
    }

    [Fact]
    public void Emi_and_outstanding_after_a_prepayment()
    {
        // A loan of 1,000,000 at 9% over 240 months gives a monthly instalment of 8,997 after
        // rounding.
        Assert.Equal(8_997m, Math.Round(EmiMath.Emi(1_000_000m, 9m, 240)));
        var spec = new LoanSpec(1_000_000m, 9m, 240, new DateOnly(2024, 1, 10), PaymentDay: 5, Repayment: RepaymentPolicy.FullEmi, Interest: InterestMethod.MonthlyReducing);
        var start = new[] { LoanEvent.Disbursement(spec.StartDate, 1_000_000m) };
        var plain = LoanReplay.Run(spec, start);
        var prepaid = LoanReplay.Run(spec, [.. start, LoanEvent.Prepayment(new DateOnly(2025, 1, 20), 200_000m)]);

        var after = new DateOnly(2025, 2, 10);
        // Compared to whole units a few weeks after the prepayment, the outstanding balance is
        // lower by exactly the 200,000 prepaid.
        Assert.Equal(200_000m, plain.OutstandingOn(after) - prepaid.OutstandingOn(after), 0);
        Assert.True(prepaid.ClosureDate < plain.ClosureDate);
        Assert.True(prepaid.InterestSavedAgainst(plain) > 0m);
        // With FullEmi the instalment stays the same, so the prepayment shows up as an earlier
        // closure instead.
        Assert.Equal(plain.CurrentEmi, prepaid.CurrentEmi);
    }

    [Fact]
    public void Fifo_lots_realise_the_oldest_first_and_keep_the_rest_open()
    {
        var result = FifoLotEngine.Replay(
        [
            new TradeLeg(new DateOnly(2024, 1, 1), TradeType.Buy, 10m, 100m, Fees: 10m),
            new TradeLeg(new DateOnly(2024, 6, 1), TradeType.Buy, 10m, 150m),
            new TradeLeg(new DateOnly(2025, 3, 1), TradeType.Sell, 15m, 200m, Fees: 30m),
        ]);

        // The 30 fee on the 15-share sale is 2 a share. The first 10 shares cost 10 × 100 + 10 fee
        // = 1,010 and bring 2,000 − 20 = 1,980. The next 5 cost 5 × 150 = 750 and bring 1,000 − 10
        // = 990.
        Assert.Collection(result.RealizedGains,
            g => { Assert.Equal(10m, g.Quantity); Assert.Equal(1_010m, g.CostBasis); Assert.Equal(1_980m, g.Proceeds); },
            g => { Assert.Equal(5m, g.Quantity); Assert.Equal(750m, g.CostBasis); Assert.Equal(990m, g.Proceeds); });
        // The remaining 5 shares of the second buy stay open with that buy's acquisition date.
        var open = Assert.Single(result.OpenLots);
        Assert.Equal(5m, open.Quantity);
        Assert.Equal(new DateOnly(2024, 6, 1), open.AcquiredDate);
        // A sell with no open lot to match throws instead of creating a negative holding.
        Assert.Throws<InvalidOperationException>(() => FifoLotEngine.Replay(
            [new TradeLeg(new DateOnly(2024, 1, 1), TradeType.Sell, 1m, 1m)]));
    }

    [Fact]
    public void Xirr_of_a_doubling_over_a_year_and_no_answer_for_one_sign()
    {
        // Paying 1,000 and getting 2,000 back a year later is a rate of 1.0, a 100% annual return.
        var rate = XirrCalculator.Compute([new CashFlow(new DateOnly(2023, 1, 1), -1000m), new CashFlow(new DateOnly(2024, 1, 1), 2000m)]);
        Assert.NotNull(rate);
        Assert.Equal(1.0, rate!.Value, 2);
        // With both flows positive no rate can balance them, so Compute returns null.
        Assert.Null(XirrCalculator.Compute([new CashFlow(new DateOnly(2023, 1, 1), 1000m), new CashFlow(new DateOnly(2024, 1, 1), 2000m)]));
    }

    [Fact]
    public void Payment_plan_validator_flags_sums_and_duplicates()
    {
        // The percentages add up to 100 and the dates ascend, so the plan has no issues.
        Assert.Empty(PaymentPlanValidator.Validate(
        [
            new PlanRow(1, "Booking", 10m, null, true, new DateOnly(2024, 1, 1)),
            new PlanRow(2, "Slab 1", 90m, null, true, new DateOnly(2024, 6, 1)),
        ], null));

        var issues = PaymentPlanValidator.Validate(
        [
            new PlanRow(1, "Booking", 10m, null, true, new DateOnly(2024, 6, 1)),
            new PlanRow(2, " booking", 80m, null, true, new DateOnly(2024, 1, 1)),
        ], null);
        // " booking" matches "Booking" regardless of case and the leading space, and the later row
        // is the one flagged.
        Assert.Contains(issues, i => i.Code == "duplicate" && i.RowOrder == 2);
        Assert.Contains(issues, i => i.Code == "percent-sum");
        // The dates run backwards, and this is reported as a warning, not an error, next to the
        // percent-sum issue for a total of 90.
        Assert.Contains(issues, i => i.Code == "dates" && !i.IsError);
    }

    [Fact]
    public void Uuid7_ids_are_ordered_and_versioned()
    {
        // 5,000 ids made in a tight loop, so many share a timestamp, must still increase strictly
        // when compared as big-endian bytes.
        var ids = Enumerable.Range(0, 5000).Select(_ => Uuid7.NewId()).ToList();
        var bytes = ids.Select(g => g.ToByteArray(bigEndian: true)).ToList();
        for (var i = 1; i < bytes.Count; i++)
            Assert.True(bytes[i].AsSpan().SequenceCompareTo(bytes[i - 1]) > 0);
        // The high nibble of byte 6 holds version 7, and the top two bits of byte 8 hold the 10
        // variant.
        Assert.All(bytes, b => { Assert.Equal(0x70, b[6] & 0xF0); Assert.Equal(0x80, b[8] & 0xC0); });
    }

    [Fact]
    public void A_child_plan_is_life_cover_that_matures_with_a_cash_value()
    {
        // A child plan counts as life cover, matures, and carries a cash value.
        Assert.True(InsuranceCategory.ChildPlan.IsLife());
        Assert.True(InsuranceCategory.ChildPlan.HasMaturity());
        Assert.True(InsuranceCategory.ChildPlan.HasCashValue());
    }
}
