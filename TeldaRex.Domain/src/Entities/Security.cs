using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class Security : BaseEntity
{
    /// <summary>
    /// The ticker; Isin is the optional cross-exchange identifier.
    /// </summary>
    public required string Symbol { get; set; }
    public required string Name { get; set; }
    public string? Isin { get; set; }
    public string? Exchange { get; set; }
    public SecurityKind Kind { get; set; }
    /// <summary>
    /// Defaults to rupees; a foreign listing needs it set explicitly.
    /// </summary>
    public string Currency { get; set; } = "INR";

    // Sector/industry classification; null where none is known.
    public string? Sector { get; set; }
    public string? Industry { get; set; }
    /// <summary>
    /// Null means the sector and industry were never looked up.
    /// </summary>
    public DateTimeOffset? ProfileAsOf { get; set; } // when this classification was last looked up

    // Mutual funds only: the AMFI scheme code of the fund.
    public string? AmfiSchemeCode { get; set; }
}
