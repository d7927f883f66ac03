namespace TeldaRex.Domain.Enums;

// Where a line of a property's purchase money came from.
public enum FundingSource
{
    // The buyer's own bank account.
    BankAccount = 0,

    // The loan's own disbursement.
    LoanDisbursement = 1,

    // Proceeds of selling the buyer's investments.
    InvestmentSale = 2,

    // Anything else, e.g. a gift.
    Other = 3
}
