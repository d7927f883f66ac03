using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <param name="LoanId">The loan.</param>
/// <param name="LoanName">What it is called.</param>
/// <param name="PropertyName">The named property it is secured against, when one is linked.</param>
/// <param name="Completion">
/// Construction completion date - the gate on the 24(b) deduction.
/// </param>
/// <param name="CompletionExpected">True while the date is still an expectation rather than confirmed.</param>
/// <param name="SelfOccupied">
/// Whether the property is lived in. The Rs 2,00,000 cap and the 80C sub-limit both gate on this.
/// </param>
/// <param name="Years">Deduction actuals per year.</param>
public sealed record HomeLoanTaxLoan(
    Guid LoanId,
    string LoanName,
    string? PropertyName,
    DateOnly? Completion,
    bool CompletionExpected,
    bool SelfOccupied,
    IReadOnlyList<HomeLoanTaxYear> Years);

/// <summary>
/// <paramref name="MemberId"/> is null for a co-owner who is not a registered household member.
/// </summary>
public sealed record HomeLoanTaxPerson(
    Guid? MemberId,
    string Name,
    decimal Section24,
    decimal Section80C,
    decimal InterestShare,
    decimal PrincipalShare);
