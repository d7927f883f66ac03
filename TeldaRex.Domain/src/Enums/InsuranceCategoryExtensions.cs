namespace TeldaRex.Domain.Enums;

/// <summary>
/// HasCashValue and HasMaturity list the same categories; a change to one likely needs the other. A
/// category not named in a method returns false.
/// </summary>
public static class InsuranceCategoryExtensions
{
    /// <summary>True for the plans that pay something back: a refund at expiry or an earlier survival
    /// benefit. Protection and indemnity plans return nothing on their own, which is exactly why a
    /// sales charge is more damaging on them.</summary>
    public static bool HasCashValue(this InsuranceCategory c) => c is
        InsuranceCategory.WholeLife or InsuranceCategory.Endowment or InsuranceCategory.MoneyBack
            or InsuranceCategory.PensionAnnuity or InsuranceCategory.Ulip
            or InsuranceCategory.ChildPlan;

    /// <summary>True when the cover is renewed term after term: health, top-up, accident and rider
    /// policies.</summary>
    public static bool IsRenewable(this InsuranceCategory c) => c is
        InsuranceCategory.Health or InsuranceCategory.HealthFamilyFloater
            or InsuranceCategory.CriticalIllness
            or InsuranceCategory.SuperTopUp or InsuranceCategory.PersonalAccident
            or InsuranceCategory.TermRider;

    /// <summary>True when the plan has a fixed term and pays a lump sum when it ends.</summary>
    public static bool HasMaturity(this InsuranceCategory c) => c is
        InsuranceCategory.WholeLife or InsuranceCategory.Endowment or InsuranceCategory.MoneyBack
            or InsuranceCategory.PensionAnnuity or InsuranceCategory.Ulip
            or InsuranceCategory.ChildPlan;

    /// <summary>True for life cover: term insurance and every plan with a cash value.</summary>
    public static bool IsLife(this InsuranceCategory c) => c is
        InsuranceCategory.Term or InsuranceCategory.WholeLife or InsuranceCategory.Endowment
            or InsuranceCategory.MoneyBack
            or InsuranceCategory.PensionAnnuity or InsuranceCategory.Ulip
            or InsuranceCategory.ChildPlan;

    /// <summary>True when the cover pays medical bills rather than a sum on death — the only categories
    /// whose worth is measured in claims paid rather than in what remains if someone dies early.</summary>
    public static bool IsHealth(this InsuranceCategory c) => c is
        InsuranceCategory.Health or InsuranceCategory.HealthFamilyFloater
            or InsuranceCategory.CriticalIllness;
}
