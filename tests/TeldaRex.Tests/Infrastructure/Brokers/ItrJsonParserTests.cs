/*
 * Checks that the income tax return JSON parser turns the nested blocks of a filed return into one
 * flat result. Each test builds its JSON as a UTF-8 byte array, since CanParse and Parse both take
 * bytes, and Parse also takes the name of the file the return came from. The first test gives a
 * full ITR-2 and checks every figure. The second gives a sparse ITR-1 and checks the defaults, the
 * fallback deduction block, and the inputs that are refused or not recognised.
 */
using System.Text;
using TeldaRex.Application.TaxReturns;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.TaxReturns;

namespace TeldaRex.Tests.Infrastructure.Brokers;

public class ItrJsonParserTests
{
    private static byte[] Json(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public void An_itr2_json_yields_its_incomes_tax_payments_refund_and_itemised_deductions()
    {
        var json = Json("""
        { "ITR": { "ITR2": {
          "CreationInfo": { "JSONCreationDate": "2024-07-20" },
          "Form_ITR2": { "FormName": "ITR-2", "AssessmentYear": "2024-25" },
          "PartA_GEN1": {
            "PersonalInfo": { "AssesseeName": { "FirstName": "ASHA", "SurNameOrOrgName": "RAO" }, "PAN": "ABCDE1234F" },
            "FilingStatus": { "NewTaxRegime": "N" } },
          "ScheduleEI": { "TotalExemptInc": 12000 },
          "ScheduleVIA": { "DeductUndChapVIA": {
            "Section80C": 150000, "Section80D": 25000, "Section80CCD1B": 50000, "Section80CCDEmployer": 0,
            "Section80TTA": 10000, "TotalChapVIADeductions": 235000 } },
          "PartB-TI": {
            "Salaries": 1800000, "IncomeFromHP": -200000,
            "CapGain": { "ShortTerm": { "TotalShortTerm": 40000 }, "LongTerm": { "TotalLongTerm": 125000 } },
            "IncFromOS": { "TotIncFromOS": 35000 },
            "GrossTotalIncome": 1800000, "DeductionsUnderScheduleVIA": 235000, "TotalIncome": 1565000 },
          "PartB_TTI": {
            "ComputationOfTaxLiability": {
              "TaxPayableOnTI": { "TaxPayableOnTotInc": 300000 }, "Rebate87A": 0, "TotalSurcharge": 0,
              "EducationCess": 12000, "GrossTaxLiability": 312000, "NetTaxLiability": 312000,
              "IntrstPay": { "TotalIntrstPay": 1500 }, "AggregateTaxInterestLiability": 313500 },
            "TaxPaid": {
              "TaxesPaid": { "AdvanceTax": 20000, "TDS": 290000, "TCS": 500, "SelfAssessmentTax": 5000, "TotalTaxesPaid": 315500 },
              "BalTaxPayable": 0 },
            "Refund": { "RefundDue": 2000 } } } } }
        """);
        var parser = new ItrJsonParser();

        Assert.True(parser.CanParse(json));
        // The file name carries the acknowledgement number: the digit run between ITR2_ and
        // _AY2024 is expected back as AckNumber.
        var r = parser.Parse(json, "ITR2_123456789012345_AY2024.json");

        // An AssessmentYear of 2024-25 yields its starting year, 2024, and a NewTaxRegime of N
        // maps to the old regime.
        Assert.Equal((2024, ItrFormType.Itr2, TaxRegime.Old), (r.AssessmentYearStart, r.FormType, r.Regime));
        // The name joins FirstName and SurNameOrOrgName with a space, and FiledOn is the
        // JSONCreationDate.
        Assert.Equal(("ASHA RAO", "ABCDE1234F", "123456789012345", new DateOnly(2024, 7, 20)), (r.AssesseeName, r.Pan, r.AckNumber, r.FiledOn));
        // HousePropertyIncome keeps its negative sign. Business income has no entry in PartB-TI,
        // so it reads as 0.
        Assert.Equal((1800000m, -200000m, 40000m, 125000m, 35000m, 0m),
            (r.SalaryIncome, r.HousePropertyIncome, r.ShortTermCapitalGains, r.LongTermCapitalGains, r.OtherSourcesIncome, r.BusinessProfessionIncome));
        Assert.Equal((1800000m, 235000m, 12000m, 1565000m), (r.GrossTotalIncome, r.TotalDeductions, r.ExemptIncome, r.TotalIncome));
        Assert.Equal((300000m, 0m, 0m, 12000m, 312000m, 312000m, 1500m, 313500m),
            (r.TaxOnTotalIncome, r.Rebate87A, r.Surcharge, r.HealthEduCess, r.GrossTaxLiability, r.NetTaxLiability, r.InterestAndFees, r.TotalTaxAndInterest));
        // TotalTaxesPaid of 315,500 equals 20,000 + 290,000 + 500 + 5,000. RefundDue of 2,000 is
        // its excess over the 313,500 total liability, which leaves a balance payable of 0.
        Assert.Equal((290000m, 500m, 20000m, 5000m, 315500m, 2000m, 0m),
            (r.Tds, r.Tcs, r.AdvanceTax, r.SelfAssessmentTax, r.TotalTaxesPaid, r.RefundDue, r.BalancePayable));
        // Itemised, largest first: the aggregate and the zero 80CCD(2) line are left out.
        Assert.Equal(
            [new ParsedDeduction("80C", 150000m), new ParsedDeduction("80CCD(1B)", 50000m),
             new ParsedDeduction("80D", 25000m), new ParsedDeduction("80TTA", 10000m)],
            r.Deductions);
    }

    [Fact]
    public void Missing_blocks_read_as_unknown_or_zero_but_a_missing_assessment_year_is_refused()
    {
        var parser = new ItrJsonParser();
        // This ITR-1 has only a form block with a bare year and a user-entered deduction block, so
        // the name, regime and ack number all fall back to defaults.
        var r = parser.Parse(Json("""
        { "ITR": { "ITR1": {
          "Form_ITR1": { "AssessmentYear": "2025" },
          "ScheduleVIA": { "UsrDeductUndChapVIA": { "Section80C": 100000, "Section80CCDEmployeeOrSE": 20000 } } } } }
        """), "return.json");

        // A plain 2025 is read as the start year, and the absence of FilingStatus gives Unknown.
        // With no name the placeholder Taxpayer is used, and return.json holds no ack number, so
        // AckNumber is null.
        Assert.Equal((2025, ItrFormType.Itr1, TaxRegime.Unknown, "Taxpayer", null), (r.AssessmentYearStart, r.FormType, r.Regime, r.AssesseeName, r.AckNumber));
        Assert.Equal((0m, 0m, 0m, 0m), (r.TotalIncome, r.Tds, r.RefundDue, r.BalancePayable));
        // Without DeductUndChapVIA the user-entered block is read instead.
        Assert.Equal([new ParsedDeduction("80C", 100000m), new ParsedDeduction("80CCD(1)", 20000m)], r.Deductions);

        // A return without an AssessmentYear is refused with InvalidOperationException rather than
        // given a default year.
        Assert.Throws<InvalidOperationException>(() => parser.Parse(Json("""{ "ITR": { "ITR2": { "PartB-TI": { "TotalIncome": 1 } } } }"""), null!));
        // CanParse returns false instead of throwing, both for an ITR wrapper with no form inside
        // and for input that is not JSON.
        Assert.False(parser.CanParse(Json("""{ "ITR": {} }""")));
        Assert.False(parser.CanParse(Json("not json")));
    }
}
