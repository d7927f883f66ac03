namespace TeldaRex.Domain.Enums;

// The ITR form a return was filed on.
public enum ItrFormType
{
    Unknown = 0,
    /// <summary>
    /// Numbered from 1 implicitly, so Itr1 = 1.
    /// </summary>
    Itr1,
    Itr2,
    Itr3,
    Itr4
}
