using TeldaRex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace TeldaRex.Application.Tax;

/// <summary>One item that makes up a tax head — a transaction, employer credit, SIP, or realised sale.</summary>
public sealed record TaxItem(
    string          Key,
    TaxHead         Head,
    DateOnly        Date,
    string          Title,
    string          Detail,
    decimal         Amount,
    decimal         Counted,
    Guid?           TransactionId          = null,
    Guid?           SecurityTransactionId  = null,
    Guid?           SecurityId             = null,
    Guid?           AdjustmentId           = null,
    string?         Treatment              = null,
    bool            IsFund                 = false,
    bool            LongTerm               = false);

/// <summary>
/// A tax head with the items behind it: what has accrued so far, and where the year
/// is expected to end up. Basis is one line explaining how the projection was formed,
/// so the user can see why it is the number it is rather than take it on trust.
/// </summary>
public sealed record TaxHeadView(
    TaxHead                       Head,
    decimal                       SoFar,
    decimal                       Projected,
    string                        Basis,
    IReadOnlyList<TaxItem>        Items);

/// <summary>Tax already deducted or paid, shown against what the year owes.</summary>
public sealed record TaxPayment(
    string   Key,
    DateOnly? Date,
    string  Title,
    decimal Amount,
    bool    IsTds,
    Guid?   TransactionId,
    Guid?   AdjustmentId);

/// <summary>The person the plan is for.</summary>
public sealed record TaxPerson(Guid? MemberId, string Name, int? Age);
