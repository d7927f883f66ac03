using TeldaRex.Domain.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Tax;

namespace TeldaRex.Application.Tax;

/// <summary>
/// Everything the Tax page needs for one person's return, in one shape.
///
/// This is the Tax feature's read model: the page, the export and the text
/// summary all render the SAME object, so they can never disagree and the engine stays a pure
/// function of it.
/// </summary>
/// <param name="SoFar">
/// From 1 April to now — actual. For a year that has closed (see <see cref="IsCurrent"/>) this is
/// all there is, and there is NO projection.
/// </param>
/// <param name="Projected">
/// So far continued at the person's recent run rate for the rest of the year.
/// </param>
/// <param name="New">The tax under the new regime.</param>
/// <param name="Chosen">The regime actually being filed — defaults to <see cref="TaxPerson.DefaultRegime"/>.</param>
public sealed record TaxYearView(
    TaxPerson Person,
    FinancialYear Year,
    /// <summary>
    /// Is this the return period -- today falls inside it (still open), as against one that has
    /// closed. Drives the two things that differ between them: <b>(not)</b> projecting forward, and
    /// <b>(not)</b> there being a next instalment to pay.
    /// </summary>
    bool IsCurrent,
    /// <summary>
    /// The moment every legal question in the engine is asked against, within a return period
    /// (advance-tax dates, the late-filing fee's month). "Today" where that lies inside the period,
    /// the period's last day where it lies past it: past the period every answer in it is settled and
    /// the date must NOT move again (which is what keeps a filed return what Tax said when it was
    /// filed), and advance-tax due dates are dates in the year the money was earned -- judged against
    /// a LATER year's clock they read like a year's worth of shortfalls having appeared overdue at
    /// once.
    /// </summary>
    DateOnly AsOf,
    /// <summary>
    /// One record per tax HEAD -- see <see cref="TaxHeadView"/>.
    /// </summary>
    IReadOnlyList<TaxHeadView> Heads,
    TaxInputs SoFar,
    TaxInputs Projected,
    TaxComputation New,
    TaxComputation Old,
    /// <summary>
    /// YOUR saved answer for the person -- the regime you are filing under. Defaults to the person's
    /// <see cref="TaxPerson.DefaultRegime"/> (set on Settings) and is YOURS to change.
    /// </summary>
    TaxRegimeChoice Chosen,
    /// <summary>
    /// True where the person has SAVED their regime (<see cref="Domain.Entities.TaxSummary.SelectedRegime"/>);
    /// false where it defaults to what Settings says.
    /// </summary>
    bool ChosenByPerson,
    /// <summary>The 80C/80CCD/80D/80E lines that pushed TAXABLE below INCOME.</summary>
    IReadOnlyList<TaxLine> AutoDeductions,
    IReadOnlyList<TaxAdjustment> Adjustments,
    /// <summary>
    /// What the return already holds -- the same list the plan below is costed WITH (a payment
    /// involves no tax decision, so it is entered once for both).
    /// </summary>
    IReadOnlyList<TaxPayment> Payments,
    /// <summary>
    /// The 234B/234C instalment dates with what falls due at each -- June 15, September 15,
    /// December 15 and March 15 where advance tax APPLIES (liability ≥ ₹10,000), and the single
    /// 31 March date where it does not (then the whole is due then).
    /// </summary>
    IReadOnlyList<AdvanceTaxInstalment> Instalments)
{
    /// <summary>The regime whose tax would be paid -- <see cref="Old"/> only where it is the CHOSEN one.</summary>
    public TaxComputation Plan => Chosen == TaxRegimeChoice.Old ? Old : New;

    /// <summary>
    /// Ties go to New: Old is reported as cheaper only when its total is strictly lower, so equal
    /// totals never suggest switching. This compares the two regimes' totals and ignores Chosen, so
    /// it can differ from Plan.
    /// </summary>
    public TaxRegimeChoice Cheaper => Old.TotalTax < New.TotalTax ? TaxRegimeChoice.Old : TaxRegimeChoice.New;

    /// <summary>TDS, of <see cref="Paid"/>. The remainder is self-paid tax.</summary>
    public decimal Tds => Payments.Where(p => p.IsTds).Sum(p => p.Amount);

    /// <summary>
    /// Self-paid tax, the part of Paid that is not TDS. Tds and TaxPaid split Payments on IsTds, so
    /// the two always add up to Paid. For example, ₹30,000 of TDS and ₹12,000 paid directly give
    /// Tds 30,000, TaxPaid 12,000 and Paid 42,000.
    /// </summary>
    public decimal TaxPaid => Payments.Where(p => !p.IsTds).Sum(p => p.Amount);

    /// <summary>
    /// Every payment, TDS and self-paid alike, counts against one plan. The same list is costed
    /// against whichever regime is chosen, so switching regimes never needs payments entered again.
    /// With no payments this is zero, and StillToPay is then the whole of Plan.TotalTax. Overpaying
    /// makes StillToPay zero, not negative, so any refund owed does not show up there.
    /// </summary>
    public decimal Paid => Payments.Sum(p => p.Amount);

    /// <summary>What is still owed on the chosen regime after everything paid, never below zero.</summary>
    public decimal StillToPay => Math.Max(0m, Plan.TotalTax - Paid);

    /// <summary>
    /// The instalment still to come — the first one due on or after <see cref="AsOf"/> that still has
    /// something unpaid. Only WHILE THE RETURN PERIOD IS CURRENT: a period that has closed has no next
    /// instalment at all, and reading one forward would pull a date that has already gone past the
    /// return back into view.
    /// Skipping tells the truth: you do not pay again a quarter you have already filled.
    /// </summary>
    public AdvanceTaxInstalment? NextInstalment => IsCurrent
        ? Instalments.FirstOrDefault(i => i.Due >= AsOf && i.Shortfall > 0m)
        : null;
}
