using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

// One claimed deduction section of a filed return.
public class TaxDeductionLine : BaseEntity
{
    public Guid TaxReturnId { get; set; }
    /// <summary>
    /// Free-text section name as it appears in the return.
    /// </summary>
    public required string Section { get; set; }
    public decimal Amount { get; set; }

    public TaxReturn? TaxReturn { get; set; }
}
