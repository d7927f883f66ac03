namespace TeldaRex.Domain.Enums;

// How far a categorization rule reaches.
public enum CategoryMatchScope
{
    /// <summary>
    /// OnlyThis touches one row; the others reach matching rows.
    /// </summary>
    OnlyThis = 0,
    ExactDescription = 1,
    Merchant = 2,
}
