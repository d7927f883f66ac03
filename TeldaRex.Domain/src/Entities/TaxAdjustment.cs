using TeldaRex.Domain.Common;
using TeldaRex.Domain.Tax;

namespace TeldaRex.Domain.Entities;

// A figure the user supplies because the app has no source for it — Form 16
// amounts, rental income, TDS, tax already paid, or a capital gain from an
// asset the app doesn't track. One entry is one line.
public class TaxAdjustment : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    /// <summary>
    /// Null means the household filer, not every member.
    /// </summary>
    public Guid? MemberId { get; set; } // null = the household filer

    // Tax year — the April year.
    public int TaxYearStart { get; set; }

    /// <summary>
    /// Kind decides which of Section, GainClass and Date apply.
    /// </summary>
    public TaxAdjustmentKind Kind { get; set; }

    // What it adds to (or takes off) the computation, positive.
    public decimal Amount { get; set; }

    // Deduction only: the section, as free text ("80CCD").
    public string? Section { get; set; }

    // CapitalGain only: the class that decides the gain's rate.
    public GainClass? GainClass { get; set; }

    // CapitalGain only: the date the gain was realized.
    public DateOnly? Date { get; set; }

    public required string Label { get; set; }
}
