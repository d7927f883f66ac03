/*
 * Checks that importing two people's income-tax return JSON for the same assessment year keeps
 * both, and that an acknowledgement PDF is matched against the return whose PAN it carries. Itr
 * builds a minimal return document for a given PAN and income. Acknowledgement writes text lines
 * onto a one-page PDF. The test imports both returns, lists them, then validates the PDF.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.TaxReturns;
using TeldaRex.Tests.Insurance;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TeldaRex.Tests.Tax;

public class TaxCenterServiceTests
{
    /// <summary>
    /// The $$ raw string makes single braces literal JSON, so only {{pan}} and {{totalIncome}} are
    /// filled in; both income fields take totalIncome, while every tax figure stays at 52000.
    /// </summary>
    private static byte[] Itr(string pan, int totalIncome) => Encoding.UTF8.GetBytes($$"""
        { "ITR": { "ITR2": {
          "Form_ITR2": { "FormName": "ITR-2", "AssessmentYear": "2024-25" },
          "PartA_GEN1": { "PersonalInfo": { "PAN": "{{pan}}" }, "FilingStatus": { "NewTaxRegime": "Y" } },
          "PartB-TI": { "GrossTotalIncome": {{totalIncome}}, "TotalIncome": {{totalIncome}} },
          "PartB_TTI": { "ComputationOfTaxLiability": { "NetTaxLiability": 52000, "AggregateTaxInterestLiability": 52000 },
            "TaxPaid": { "TaxesPaid": { "TDS": 52000, "TotalTaxesPaid": 52000 } } } } } }
        """);

    private static byte[] Acknowledgement(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // A 595 by 842 point page is A4; PDF y grows upward, so line i sits at 780 − 20i (the
        // third line at 740).
        var page = builder.AddPage(595, 842);
        for (var i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 12, new PdfPoint(50, 780 - 20 * i), font);
        return builder.Build();
    }

    [Fact]
    public async Task Two_peoples_returns_for_one_year_both_stay_and_an_acknowledgement_is_checked_against_its_own_pan()
    {
        using var app = new TestApp();
        var householdId = await PolicyDocumentServiceTests.AddHouseholdAsync(app);
        using var scope = app.Services.CreateScope();
        var tax = app.Get<TaxCenterService>(scope);

        // Neither import reports ReplacedExisting, because the two returns carry different PANs
        // for the same assessment year.
        Assert.False((await tax.ImportAsync(householdId, "asha.json", Itr("ABCDE1234F", 1_565_000))).ReplacedExisting);
        Assert.False((await tax.ImportAsync(householdId, "ravi.json", Itr("PQRST6789Z", 900_000))).ReplacedExisting);
        Assert.Equal(2, (await tax.ListReturnsAsync(householdId)).Count);

        // Only the second PAN and its 9,00,000 income, in Indian digit grouping, appear here, so
        // every line must match ravi's return and not asha's.
        var check = await tax.ValidatePdfAsync(householdId, Acknowledgement(
            "INDIAN INCOME TAX RETURN ACKNOWLEDGEMENT ITR-2 Assessment Year 2024-25",
            "PAN PQRST6789Z",
            "Total Income 9,00,000",
            "Net tax payable 52,000 Taxes paid 52,000"));

        Assert.True(check.AllMatched);
        Assert.Equal("PQRST6789Z", check.Lines.Single(l => l.Field == "PAN").Expected);
    }
}
