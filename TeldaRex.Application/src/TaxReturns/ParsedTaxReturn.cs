using System.Collections.Generic;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.TaxReturns;

/// <summary>
/// Structured summary of a parsed income-tax return.
/// </summary>
public sealed record ParsedTaxReturn(
    int AssessmentYearStart,
    ItrFormType FormType,
    TaxRegime Regime,

    string AssesseeName,
    string Pan,
    string AckNumber,
    DateOnly? FiledOn,

    // Income breakdown.
    decimal SalaryIncome,
    decimal HousePropertyIncome,
    decimal ShortTermCapitalGains,
    decimal LongTermCapitalGains,
    decimal OtherSourcesIncome,
    decimal BusinessProfessionIncome,
    decimal GrossTotalIncome,
    decimal TotalDeductions,

    // Slab-side income after deductions and exemptions.
    decimal ExemptIncome,
    decimal TotalIncome,

    // Tax computation.
    decimal TaxOnTotalIncome,
    decimal Rebate87A,
    decimal Surcharge,
    decimal HealthEduCess,
    decimal GrossTaxLiability,
    decimal NetTaxLiability,
    decimal InterestAndFees,
    decimal TotalTaxAndInterest,

    // Taxes paid and settlement.
    decimal Tds,
    decimal Tcs,
    decimal AdvanceTax,
    decimal SelfAssessmentTax,
    decimal TotalTaxesPaid,
    decimal RefundDue,
    decimal BalancePayable,

    IReadOnlyList<ParsedDeduction> Deductions,

    string RawJson);

/// <summary>One Chapter VI-A deduction claimed in the return: its section label and amount.</summary>
public sealed record ParsedDeduction(string Section, decimal Amount);
