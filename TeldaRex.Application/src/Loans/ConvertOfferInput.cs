/*
 * Record holding a start date, payment day and optional account and name fields, all omittable
 * ones defaulting to null.
 */
namespace TeldaRex.Application.Loans;

public sealed record ConvertOfferInput(
    DateOnly StartDate,
    int PaymentDay,
    Guid? PayingAccountId = null,
    string? MaskedAccountNumber = null,
    string? LoanName = null);
