/*
 * The bank a profile refers to; Unknown is 0, the default value.
 */
namespace TeldaRex.Domain.Enums;

public enum BankProfile
{
    Unknown = 0,
    Icici = 1,
    Hdfc = 2,
    Axis = 3,
    Sbi = 4
}
