/*
 * Describes a bank or other institution by code, name and kind; unlike most entities here it has
 * no household owner.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class Institution : BaseEntity
{
    public required string Code { get; set; }
    public required string DisplayName { get; set; }
    public InstitutionKind Kind { get; set; }
    public string Country { get; set; } = "IN";
}
