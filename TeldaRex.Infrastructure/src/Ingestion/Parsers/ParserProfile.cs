/*
 * Describes one bank or card layout as data: required identity values, plus regex patterns with
 * defaults that a profile can replace at init. The account and period patterns must capture their
 * values in groups 1 and 2. The balance patterns are only labels, because the amount is read from
 * the line they match.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers;

/// <summary>Layout definition for a bank/card PDF; a <see cref="LineStatementParser"/> does the work.</summary>
public sealed record ParserProfile
{
    public required string InstitutionCode { get; init; }

    public required string BankDisplayName { get; init; }

    public required BankProfile Bank { get; init; }

    public required StatementKind Kind { get; init; }

    public string AccountNumberPattern { get; init; } = @"Account\s*(?:No|Number)[:\s.]*([X\d]{4,})";

    public string PeriodPattern { get; init; } =
        @"(\d{1,2}[-/][A-Za-z0-9]{2,3}[-/]\d{2,4})\s*(?:to|-|–)\s*(\d{1,2}[-/][A-Za-z0-9]{2,3}[-/]\d{2,4})";

    public string OpeningBalancePattern { get; init; } = "Opening\\s*Balance";

    public string ClosingBalancePattern { get; init; } = "Closing\\s*Balance";

    public bool IsCreditCard => Kind == StatementKind.CreditCard;
}
