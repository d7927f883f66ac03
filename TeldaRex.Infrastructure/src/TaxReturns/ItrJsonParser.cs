/*
 * Turns the bytes of an ITR e-filing JSON into a ParsedTaxReturn. CanParse is a probe that never
 * throws, and Parse does the full read. Parse takes the first property under "ITR" as the form,
 * reads the year from the form's first "Form_" section, then pulls each figure by a fixed key path
 * through Nav, which Dec and Str wrap. Missing or mistyped values become 0 or null. Parse throws
 * only on invalid JSON, a missing "ITR" or form object, or an unreadable year.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using TeldaRex.Application.TaxReturns;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.TaxReturns;

/// <summary>
/// Reads an Income Tax e-filing utility JSON (ITR-1 … ITR-4) in a single tolerant JsonDocument pass,
/// taking only a read-only subset of the ITR schema.
///
/// Amounts are summary headline figures; a field that's missing or not a number reads as 0.
/// </summary>
public sealed partial class ItrJsonParser : ITaxReturnParser
{
    /// <summary>
    /// Returns true only when the root is an object holding a non-empty "ITR" object. It does not
    /// check the form name or any figure, so Parse can still reject a file this accepts.
    /// </summary>
    public bool CanParse(byte[] content)
    {
        try
        {
            // The document is disposed as soon as the check is done, on both the success path and
            // the exception path.
            using var doc = JsonDocument.Parse(content);
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("ITR", out var itr) &&
                   itr.ValueKind == JsonValueKind.Object &&
                   itr.EnumerateObject().Any();
        }
        catch
        {
            // Any parse failure means "not this format" here, rather than an error.
            return false;
        }
    }

    /// <summary>
    /// Every rejection is raised as an InvalidOperationException with a message a user can read.
    /// Bad JSON keeps the parser's exception as the inner one.
    /// </summary>
    public ParsedTaxReturn Parse(byte[] content, string? fileName)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(content);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("This file isn't valid JSON.", ex);
        }
        // The document is assigned inside the try so that the parse can be wrapped. This line then
        // ties disposal to the rest of the method.
        using var _ = doc;

        if (!doc.RootElement.TryGetProperty("ITR", out var itr) || itr.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("This doesn't look like an ITR e-filing JSON (no \"ITR\" section).");

        // The root holds exactly one form object, named ITR1 … ITR4.
        var form = itr.EnumerateObject().FirstOrDefault();
        // An empty "ITR" object yields a default property whose value kind is Undefined. The check
        // below rejects it before form.Name is read.
        var root = form.Value;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Unrecognized ITR JSON: no form section found.");

        // A form name outside ITR1 to ITR4 still parses, with the type set to Unknown.
        var formType = form.Name switch
        {
            "ITR1" => ItrFormType.Itr1,
            "ITR2" => ItrFormType.Itr2,
            "ITR3" => ItrFormType.Itr3,
            "ITR4" => ItrFormType.Itr4,
            _ => ItrFormType.Unknown
        };

        // The year lives on the form's Form_* section as AssessmentYear ("2024-25").
        var section = root.EnumerateObject().FirstOrDefault(p => p.Name.StartsWith("Form_", StringComparison.Ordinal));
        // If no "Form_" section exists, the default property's value is not an Object. The year
        // text then becomes null, and the year check fails.
        var info = section.Value;
        // For example, "2024-25" gives 2024, while a missing or non-string AssessmentYear gives 0.
        var assessmentYear = ParseAyStart(info.ValueKind == JsonValueKind.Object &&
                                          info.TryGetProperty("AssessmentYear", out var ay) ? ay.GetString() : null);
        // A value of 0 is the sentinel that ParseAyStart returns for "can't tell".
        if (assessmentYear == 0)
            throw new InvalidOperationException("Couldn't read the assessment year from the ITR JSON.");

        // Filing status: Y = new tax regime, N = old. Absent → Unknown.
        var regime = Str(root, "PartA_GEN1", "FilingStatus", "NewTaxRegime") switch
        {
            "Y" => TaxRegime.New,
            "N" => TaxRegime.Old,
            _ => TaxRegime.Unknown
        };

        // If both name parts are null, the interpolation gives " ", which trims to empty. If only
        // FirstName is present, its trailing space is trimmed away.
        var name = $"{Str(root, "PartA_GEN1", "PersonalInfo", "AssesseeName", "FirstName")} {Str(root, "PartA_GEN1", "PersonalInfo", "AssesseeName", "SurNameOrOrgName")}".Trim();
        if (name.Length == 0) name = "Taxpayer";

        // Str returns null for a missing or non-string date, and TryParse then fails, so FiledOn
        // stays null instead of throwing.
        var creation = DateOnly.TryParse(Str(root, "CreationInfo", "JSONCreationDate"),
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : (DateOnly?)null;

        // "PartB-TI" — total income.
        return new ParsedTaxReturn(
            AssessmentYearStart: assessmentYear,
            FormType: formType,
            Regime: regime,
            AssesseeName: name,
            Pan: Str(root, "PartA_GEN1", "PersonalInfo", "PAN"),
            AckNumber: AckFromFileName(fileName),
            FiledOn: creation,
            SalaryIncome: Dec(root, "PartB-TI", "Salaries"),
            HousePropertyIncome: Dec(root, "PartB-TI", "IncomeFromHP"),
            ShortTermCapitalGains: Dec(root, "PartB-TI", "CapGain", "ShortTerm", "TotalShortTerm"),
            LongTermCapitalGains: Dec(root, "PartB-TI", "CapGain", "LongTerm", "TotalLongTerm"),
            OtherSourcesIncome: Dec(root, "PartB-TI", "IncFromOS", "TotIncFromOS"),
            BusinessProfessionIncome: Dec(root, "PartB-TI", "ProfBusGain", "TotProfBusGain"),
            GrossTotalIncome: Dec(root, "PartB-TI", "GrossTotalIncome"),
            TotalDeductions: Dec(root, "PartB-TI", "DeductionsUnderScheduleVIA"),
            ExemptIncome: Dec(root, "ScheduleEI", "TotalExemptInc"),
            TotalIncome: Dec(root, "PartB-TI", "TotalIncome"),
            TaxOnTotalIncome: Dec(root, "PartB_TTI", "ComputationOfTaxLiability", "TaxPayableOnTI", "TaxPayableOnTotInc"),
            Rebate87A: Dec(root, "PartB_TTI", "ComputationOfTaxLiability", "Rebate87A"),
            Surcharge: Dec(root, "PartB_TTI", "ComputationOfTaxLiability", "TotalSurcharge"),
            HealthEduCess: Dec(root, "PartB_TTI", "ComputationOfTaxLiability", "EducationCess"),
            GrossTaxLiability: Dec(root, "PartB_TTI", "ComputationOfTaxLiability", "GrossTaxLiability"),
            NetTaxLiability: Dec(root, "PartB_TTI", "ComputationOfTaxLiability", "NetTaxLiability"),
            InterestAndFees: Dec(root, "PartB_TTI", "ComputationOfTaxLiability", "IntrstPay", "TotalIntrstPay"),
            TotalTaxAndInterest: Dec(root, "PartB_TTI", "ComputationOfTaxLiability", "AggregateTaxInterestLiability"),
            Tds: Dec(root, "PartB_TTI", "TaxPaid", "TaxesPaid", "TDS"),
            Tcs: Dec(root, "PartB_TTI", "TaxPaid", "TaxesPaid", "TCS"),
            AdvanceTax: Dec(root, "PartB_TTI", "TaxPaid", "TaxesPaid", "AdvanceTax"),
            SelfAssessmentTax: Dec(root, "PartB_TTI", "TaxPaid", "TaxesPaid", "SelfAssessmentTax"),
            TotalTaxesPaid: Dec(root, "PartB_TTI", "TaxPaid", "TaxesPaid", "TotalTaxesPaid"),
            RefundDue: Dec(root, "PartB_TTI", "Refund", "RefundDue"),
            BalancePayable: Dec(root, "PartB_TTI", "TaxPaid", "BalTaxPayable"),
            Deductions: ParseDeductions(root),
            RawJson: System.Text.Encoding.UTF8.GetString(content));
    }

    /// <summary>
    /// Per-section Chapter VI-A deductions from ScheduleVIA → DeductUndChapVIA, falling back to
    /// "UsrDeductUndChapVIA" when that block is absent. The "TotalChapVIADeductions" aggregate and
    /// non-positive amounts are skipped, so what's returned is the itemised list, largest first.
    /// </summary>
    private static IReadOnlyList<ParsedDeduction> ParseDeductions(JsonElement form)
    {
        // The fallback is used only when the path to DeductUndChapVIA is absent. If that key
        // exists but is not an object, there is no fallback, and the check below returns an empty
        // list.
        var block = Nav(form, "ScheduleVIA", "DeductUndChapVIA") ?? Nav(form, "ScheduleVIA", "UsrDeductUndChapVIA");
        if (block is not { ValueKind: JsonValueKind.Object }) return Array.Empty<ParsedDeduction>();

        var list = new List<ParsedDeduction>();
        foreach (var p in block.Value.EnumerateObject())
        {
            if (p.Name is "TotalChapVIADeductions") continue;
            // String-valued amounts such as "1500" are skipped, not parsed, as are zero and
            // negative values.
            if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetDecimal(out var amount) || amount <= 0) continue;
            list.Add(new ParsedDeduction(SectionLabel(p.Name), amount));
        }
        // OrderByDescending is stable, so deductions with equal amounts keep their JSON order.
        return list.OrderByDescending(d => d.Amount).ToList();
    }

    /// <summary>"Section80CCDEmployeeOrSE" → "80CCD(1)", "Section80CCD1B" → "80CCD(1B)", "Section80CCDEmployer" → "80CCD(2)", "Section80GGC" → "80GGC"; anything else unprefixed passes through.</summary>
    private static string SectionLabel(string property) => property switch
    {
        "Section80CCDEmployeeOrSE" => "80CCD(1)",
        "Section80CCD1B" => "80CCD(1B)",
        "Section80CCDEmployer" => "80CCD(2)",
        _ when property.StartsWith("Section", StringComparison.Ordinal) => property["Section".Length..],
        _ => property
    };

    /// <summary>
    /// Only the first four characters are read, so a value like "24-25" fails because "24-2" is not
    /// an int.
    /// </summary>
    private static int ParseAyStart(string? assessmentYear)
    {
        // Inconclusive — the caller fails the whole parse on 0, so say "can't tell" rather than throwing.
        if (string.IsNullOrWhiteSpace(assessmentYear) || assessmentYear.Length < 4) return 0;
        return int.TryParse(assessmentYear.AsSpan(0, 4), out var start) ? start : 0;
    }

    /// <summary>The IT department's own filenames embed the acknowledgement number.</summary>
    private static string? AckFromFileName(string? fileName)
    {
        // With no name given, the acknowledgement number is null, and the rest of the parse still
        // goes ahead.
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // The extension is stripped first. For example, "itr_123456789012345.json" yields the
        // first run of 12 or more digits, "123456789012345".
        var match = AckDigits().Match(Path.GetFileNameWithoutExtension(fileName));
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Returns null as soon as a step lands on a non-object or a missing key. An empty path returns
    /// the element itself.
    /// </summary>
    private static JsonElement? Nav(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var key in path)
        {
            // TryGetProperty overwrites current, so each key is looked up in the element found by
            // the key before it.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(key, out current))
                return null;
        }
        return current;
    }

    /// <summary>
    /// Only JSON numbers count, so a string like "1200" reads as 0, as does a number too large for
    /// decimal.
    /// </summary>
    private static decimal Dec(JsonElement element, params string[] path)
        => Nav(element, path) is { ValueKind: JsonValueKind.Number } c && c.TryGetDecimal(out var v) ? v : 0m;

    /// <summary>
    /// Numbers are not turned into text here. A numeric PAN or date would read as null.
    /// </summary>
    private static string? Str(JsonElement element, params string[] path)
        => Nav(element, path) is { ValueKind: JsonValueKind.String } c ? c.GetString() : null;

    /// <summary>
    /// The match is greedy, so the whole run of digits is taken, not just twelve of them.
    /// </summary>
    [GeneratedRegex(@"\d{12,}")]
    private static partial Regex AckDigits();
}
