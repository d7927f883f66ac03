/*
 * Four credit-card parsers, each a DelegatingParser over a fixed ParserProfile. They share the
 * same Kind and card-number pattern and differ only in institution code, display name and bank
 * profile.
 */
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Parsers;

// Card statements reuse the generic line pipeline; each adapter only carries the
// bank identity.

public sealed class IciciCardStatementParser() : DelegatingParser(new ParserProfile
{
    InstitutionCode = "ICICI_BANK",
    BankDisplayName = "ICICI Bank",
    Bank = BankProfile.Icici,
    Kind = StatementKind.CreditCard,
    AccountNumberPattern = @"Card\s*(?:No|Number)[:\s.]*([X\d\s]{4,})",
});

/// <summary>
/// The card pattern captures digits, X and spaces, at least four of them, so a spaced masked number
/// is taken whole.
/// </summary>
public sealed class HdfcCardStatementParser() : DelegatingParser(new ParserProfile
{
    InstitutionCode = "HDFC_BANK",
    BankDisplayName = "HDFC Bank",
    Bank = BankProfile.Hdfc,
    Kind = StatementKind.CreditCard,
    AccountNumberPattern = @"Card\s*(?:No|Number)[:\s.]*([X\d\s]{4,})",
});

/// <summary>
/// Shares the "AXIS_BANK" code with the savings parser; only Kind tells the two apart.
/// </summary>
public sealed class AxisCardStatementParser() : DelegatingParser(new ParserProfile
{
    InstitutionCode = "AXIS_BANK",
    BankDisplayName = "Axis Bank",
    Bank = BankProfile.Axis,
    Kind = StatementKind.CreditCard,
    AccountNumberPattern = @"Card\s*(?:No|Number)[:\s.]*([X\d\s]{4,})",
});

/// <summary>
/// Uses the "SBI_CARD" institution code together with the Sbi bank profile.
/// </summary>
public sealed class SbiCardStatementParser() : DelegatingParser(new ParserProfile
{
    InstitutionCode = "SBI_CARD",
    BankDisplayName = "SBI Card",
    Bank = BankProfile.Sbi,
    Kind = StatementKind.CreditCard,
    AccountNumberPattern = @"Card\s*(?:No|Number)[:\s.]*([X\d\s]{4,})",
});
