/*
 * Kinds of insurance policy, grouped as life and then non-life. SuperTopUp and TermRider come
 * after Other, so the numeric values do not follow that grouping.
 */
namespace TeldaRex.Domain.Enums;

public enum InsuranceCategory
{
    Unknown = 0,
    // Life
    Term = 1,
    WholeLife = 2,
    Endowment = 3,
    MoneyBack = 4,
    Ulip = 5,
    PensionAnnuity = 6,
    ChildPlan = 7,
    // Non-life
    Health = 8,
    HealthFamilyFloater = 9,
    CriticalIllness = 10,
    PersonalAccident = 11,
    Motor = 12,
    Home = 13,
    Travel = 14,
    Other = 15,
    SuperTopUp = 16,
    TermRider = 17
}
