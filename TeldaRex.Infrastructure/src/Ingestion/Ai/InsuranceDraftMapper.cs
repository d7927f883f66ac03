using System.Linq;
using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// Turns the model's JSON into an <see cref="InsurancePolicyDraft"/>.
///
/// The model is asked for a fixed shape, but it is sometimes sloppy about it, so the
/// reading is deliberately forgiving rather than strict: dates come in as text in whatever
/// style the PDF had, amounts turn up as numbers or as "500,000" or "Rs. 5,00,000", a
/// premium mode turns up as "Yearly" or "Annual", a category as "ULIP" or "Unit linked".
/// A field that won't parse just stays null so the review form can ask the user, rather
/// than guessing.
/// </summary>
public static partial class InsuranceDraftMapper
{
    /// <summary>Below this, the read is flagged for checking against the document.</summary>
    public const double ReviewThreshold = 0.7;

    // The first number in a string, thousands separators allowed.
    private static readonly System.Text.RegularExpressions.Regex Number =
        new(@"\d[\d,]*(?:\.\d+)?", System.Text.RegularExpressions.RegexOptions.Compiled);

    // ISO dates, day-first dates with slashes or dashes, and month-named dates.
    // Tried before the relaxed parser so an ISO date is never shaken by it.
    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy", "d/M/yyyy", "d-M-yyyy", "dd MMM yyyy", "d MMM yyyy", "dd-MMM-yyyy", "d-MMM-yyyy", "dd/MMM/yyyy", "d/MMM/yyyy", "yyyy/MM/dd",
    };

    /// <summary>
    /// Reads the model's JSON. If the text isn't JSON at all (a wholly unexpected reply),
    /// returns an empty manual draft with a warning, so the wizard always has something
    /// to land on.
    /// </summary>
    public static InsurancePolicyDraft FromJson(string modelOutput, string sourceLabel)
    {
        var json = Application.Common.ModelJson.FirstObject(modelOutput);
        if (json is null)
        {
            // The source label is kept even on failure, so the form can still show where the draft
            // came from.
            return InsurancePolicyDraft.Manual("The model returned no JSON; fill the details in by hand.") with { Source = sourceLabel };
        }

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A root that parses but is an array, string or number is not a policy, so it also
            // gets a manual draft.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return InsurancePolicyDraft.Manual("The model returned empty JSON.") with { Source = sourceLabel };
            }

            return FromDto(ReadDto(doc.RootElement), sourceLabel);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only parse errors are caught here. Any other exception from mapping still
            // propagates.
            return InsurancePolicyDraft.Manual("The model returned JSON that could not be read; fill the details in by hand.") with { Source = sourceLabel };
        }
    }

    private static Ai.AiInsurancePolicyDto ReadDto(System.Text.Json.JsonElement o)
    {
        return new Ai.AiInsurancePolicyDto
        {
            Insurer = Text(o, "insurer"),
            PlanName = Text(o, "planName"),
            Uin = Text(o, "uin"),
            PolicyNumber = Text(o, "policyNumber"),
            Category = Text(o, "category"),
            PolicyholderName = Text(o, "policyholderName"),
            InsuredPersons = Items(o, "insuredPersons", static e => TextOf(e)),
            DateOfCommencement = Text(o, "dateOfCommencement"),
            PolicyTermYears = Whole(o, "policyTermYears"),
            PremiumPayingTermYears = Whole(o, "premiumPayingTermYears"),
            MaturityDate = Text(o, "maturityDate"),
            PolicyEndDate = Text(o, "policyEndDate"),
            SumAssured = Amount(o, "sumAssured"),
            PremiumAmount = Amount(o, "premiumAmount"),
            PremiumFrequency = Text(o, "premiumFrequency"),
            NextPremiumDueDate = Text(o, "nextPremiumDueDate"),
            GracePeriodDays = Whole(o, "gracePeriodDays"),
            Nominee = Text(o, "nominee"),
            Riders = Items(o, "riders", static e => e.ValueKind == System.Text.Json.JsonValueKind.Object
                ? new Ai.AiRiderDto { Name = Text(e, "name"), SumAssured = Amount(e, "sumAssured") }
                : null),
            SurvivalBenefits = Items(o, "survivalBenefits", static e => e.ValueKind == System.Text.Json.JsonValueKind.Object
                ? new Ai.AiSurvivalBenefitDto { Date = Text(e, "date"), Amount = Amount(e, "amount") }
                : null),
            Confidences = ReadConfidences(o),
        };
    }

    /// <summary>
    /// The model was asked for an object map (`"confidences": {"insurer": 0.98, ...}`),
    /// but may also answer with an array — `[{"field": "insurer", "value": 0.98}, ...]`.
    /// Accept both: an object's entries are (field, score) pairs, an array's entries are
    /// objects with `"field"` and `"value"`. An entry without a readable score is dropped.
    /// </summary>
    private static System.Collections.Generic.List<Ai.AiFieldConfidenceDto>? ReadConfidences(System.Text.Json.JsonElement o)
    {
        if (Get(o, "confidences") is not { } ce)
        {
            return null;
        }

        if (ce.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            return ce.EnumerateObject()
                .Select(p => new Ai.AiFieldConfidenceDto { Field = p.Name, Value = Score(p.Value) })
                .Where(d => d.Value is not null)
                .ToList();
        }

        // Reached only when "confidences" is not an object. An array is read entry by entry, and a
        // string or number gives null. An entry without a readable "value" is dropped. An entry
        // with a score but no "field" is kept here and skipped later in FromDto.
        return Items(o, "confidences", static e => e.ValueKind == System.Text.Json.JsonValueKind.Object
            && Get(e, "value") is { } v && Score(v) is { } score
            ? new Ai.AiFieldConfidenceDto { Field = Text(e, "field"), Value = score }
            : null);
    }

    private static System.Text.Json.JsonElement? Get(System.Text.Json.JsonElement o, string name)
    {
        foreach (var p in o.EnumerateObject())
        {
            if (string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                // A JSON null counts as absent, so every reader treats `"x": null` the same as a
                // missing key. The name match ignores case. If a name repeats, only the first
                // occurrence is seen.
                return p.Value.ValueKind == System.Text.Json.JsonValueKind.Null ? null : p.Value;
            }
        }
        return null;
    }

    private static string? Text(System.Text.Json.JsonElement o, string name)
        => Get(o, name) is { } e ? TextOf(e) : null;

    private static string? TextOf(System.Text.Json.JsonElement e) => e.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => e.GetString(),
        System.Text.Json.JsonValueKind.Number => e.GetRawText(),
        _ => null,
    };

    private static System.Collections.Generic.List<T>? Items<T>(System.Text.Json.JsonElement o, string name, System.Func<System.Text.Json.JsonElement, T?> read) where T : class
    {
        if (Get(o, name) is not { ValueKind: System.Text.Json.JsonValueKind.Array } a)
        {
            return null;
        }
        // Entries the reader maps to null, such as non-objects in "riders", are dropped rather
        // than kept as holes.
        return a.EnumerateArray().Select(read).OfType<T>().ToList();
    }

    /// <summary>
    /// A JSON number, or an amount that arrived as text — "500000", "5,00,000", "Rs. 12,450.50",
    /// "₹ 30,000". Anything else (null, "Nil", "—") is no amount at all: better no answer on
    /// the review form than a confidently wrong one.
    /// </summary>
    private static decimal? Amount(System.Text.Json.JsonElement o, string name)
    {
        if (Get(o, name) is not { } e)
        {
            return null;
        }

        if (e.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            // A number too large for decimal fails TryGetDecimal and comes back as null instead of
            // throwing.
            return e.TryGetDecimal(out var n) ? n : null;
        }

        // Takes only the first digit run. "Rs. 12,450.50" yields "12,450.50", because the dot
        // after "Rs" has no digit before it. "Nil" or "—" has no match and gives null.
        if (e.ValueKind != System.Text.Json.JsonValueKind.String || Number.Match(e.GetString()!) is not { Success: true } m)
        {
            return null;
        }
        // Commas are stripped whatever the grouping, so Indian "5,00,000" and western "500,000"
        // both give 500000.
        return decimal.TryParse(m.Value.Replace(",", ""), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Only whole values that fit an int survive. 12 or "12 years" gives 12, 12.5 gives null, and
    /// the range test runs before the cast so the cast cannot overflow.
    /// </summary>
    private static int? Whole(System.Text.Json.JsonElement o, string name)
        => Amount(o, name) is { } d && d == decimal.Truncate(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;

    private static double? Score(System.Text.Json.JsonElement e) => e.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Number => e.GetDouble(),
        System.Text.Json.JsonValueKind.String when double.TryParse(e.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };

    /// <summary>Turns the read DTO into the wizard's draft, parsing the loose fields.</summary>
    public static InsurancePolicyDraft FromDto(Ai.AiInsurancePolicyDto dto, string sourceLabel)
    {
        var confidences = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
        // A missing confidence list is treated as empty. The draft then carries no per-field
        // scores.
        foreach (var c in dto.Confidences ?? [])
        {
            if (string.IsNullOrWhiteSpace(c.Field) || c.Value is not { } score)
            {
                continue;
            }

            // Scores are held to 0..1, so 1.2 becomes 1 and -0.1 becomes 0. Keys go through
            // DraftFieldName first, so "insurer" and "InsurerName" land on one entry, and the
            // later of two duplicates wins.
            confidences[DraftFieldName(c.Field)] = System.Math.Clamp(score, 0d, 1d);
        }

        // The plan name is consulted only when the category text is blank or yields nothing, not
        // even by keyword.
        var category = ParseCategory(dto.Category) ?? GuessCategory(dto.PlanName);
        var frequency = ParseFrequency(dto.PremiumFrequency);
        var warnings = new System.Collections.Generic.List<string>();
        if (category is null)
        {
            warnings.Add("The policy type could not be told from the document; pick it.");
        }

        var draft = new InsurancePolicyDraft
        {
            Category = category,
            InsurerName = Clean(dto.Insurer),
            PlanName = Clean(dto.PlanName),
            PolicyNumber = Clean(dto.PolicyNumber),
            Uin = Clean(dto.Uin),
            PolicyholderName = Clean(dto.PolicyholderName),
            InsuredNames = [.. (dto.InsuredPersons ?? []).Select(Clean).OfType<string>().Distinct()],
            Nominee = Clean(dto.Nominee),
            SumAssured = Positive(dto.SumAssured),
            PremiumAmount = Positive(dto.PremiumAmount),
            PremiumFrequency = frequency,
            NextPremiumDueDate = ParseDate(dto.NextPremiumDueDate),
            GracePeriodDays = dto.GracePeriodDays is > 0 and <= 180 ? dto.GracePeriodDays : null,
            PremiumPayingTermYears = dto.PremiumPayingTermYears is > 0 and <= 100 ? dto.PremiumPayingTermYears : null,
            StartDate = ParseDate(dto.DateOfCommencement),
            PolicyTermYears = dto.PolicyTermYears is > 0 and <= 100 ? dto.PolicyTermYears : null,
            MaturityDate = ParseDate(dto.MaturityDate),
            EndDate = ParseDate(dto.PolicyEndDate),
            Riders = [.. (dto.Riders ?? []).Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => new RiderDraft(r.Name!.Trim(), Positive(r.SumAssured)))],
            SurvivalBenefits = [.. (dto.SurvivalBenefits ?? []).Select(s => (Date: ParseDate(s.Date), s.Amount))
                .Where(s => s.Date is not null && s.Amount is not null)
                .Select(s => new SurvivalBenefitDraft(s.Date!.Value, Positive(s.Amount)))],
            FieldConfidences = confidences,
            Warnings = warnings,
            Source = sourceLabel,
        };

        var overall = Overall(draft, confidences);
        if (overall < ReviewThreshold)
        {
            // Adding to the list mutates the same List instance the draft already holds. The later
            // `with` copies that reference, so the returned draft sees this warning.
            draft.Warnings.Add("Some key details were read with low confidence. Check them against the document.");
        }
        // `with` returns a copy. The draft built above is never returned itself.
        return draft with { OverallConfidence = overall };
    }

    /// <summary>The read as a whole: the mean of the per-field scores, or null when the model gave none.</summary>
    private static double? Overall(InsurancePolicyDraft draft, System.Collections.Generic.IReadOnlyDictionary<string, double> confidences)
        => confidences.Count == 0 ? null : confidences.Values.Average();

    /// <summary>
    /// The model answers confidence keys in its own JSON field names; the few that differ
    /// from the draft's property names are mapped onto them. Any other key is kept as it
    /// came, trimmed and lower-cased.
    /// </summary>
    private static string DraftFieldName(string field) => field.Trim().ToLowerInvariant() switch
    {
        "insurer" => nameof(InsurancePolicyDraft.InsurerName),
        "insuredpersons" => nameof(InsurancePolicyDraft.InsuredNames),
        "dateofcommencement" => nameof(InsurancePolicyDraft.StartDate),
        "policyenddate" => nameof(InsurancePolicyDraft.EndDate),
        var other => other,
    };

    /// <summary>
    /// Reads a category name as the enum, looking only at its letters and ignoring case;
    /// when it isn't one (or names the catch-all), falls back to guessing from keywords.
    /// </summary>
    public static InsuranceCategory? ParseCategory(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        // Keeping only letters lets "Family Floater" or "whole-life" match FamilyFloater and
        // WholeLife. It also strips digits, so a bare number can never parse as an enum value.
        // Other is refused so the keyword guess can still find something more specific.
        if (System.Enum.TryParse<InsuranceCategory>(new string([.. s.Where(char.IsLetter)]), true, out var c) && c != InsuranceCategory.Other)
        {
            return c;
        }
        return GuessCategory(s);
    }

    /// <summary>
    /// Guesses a category from free text — a plan name, a filename, or the doc-type label
    /// the upload handler stamps on a Source — by matching keywords the trade uses.
    /// </summary>
    public static InsuranceCategory? GuessCategory(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Order matters because the first keyword found wins. "Accident health cover" is Accident,
        // not Health.
        var t = text.ToLowerInvariant();
        // "floater" is a health-plan label, checked before the general health keywords.
        if (t.Contains("floater"))
        {
            return InsuranceCategory.HealthFamilyFloater;
        }
        if (t.Contains("critical"))
        {
            return InsuranceCategory.CriticalIllness;
        }
        if (t.Contains("accident"))
        {
            return InsuranceCategory.PersonalAccident;
        }
        if (t.Contains("health") || t.Contains("mediclaim") || t.Contains("hospital"))
        {
            return InsuranceCategory.Health;
        }
        if (t.Contains("motor") || System.Text.RegularExpressions.Regex.IsMatch(t, @"\bcar\b") || t.Contains("two wheeler") || t.Contains("vehicle") || t.Contains("bike"))
        {
            return InsuranceCategory.Motor;
        }
        if (t.Contains("home") || t.Contains("house") || t.Contains("property"))
        {
            return InsuranceCategory.Home;
        }
        if (t.Contains("travel"))
        {
            return InsuranceCategory.Travel;
        }
        if (t.Contains("ulip") || t.Contains("unit linked") || t.Contains("unit-linked"))
        {
            return InsuranceCategory.Ulip;
        }
        if (t.Contains("money back") || t.Contains("moneyback"))
        {
            return InsuranceCategory.MoneyBack;
        }
        // "pension"/"annuity" before the endowment/jeevan keywords, so a retirement plan
        // whose name shares a token with an endowment is still read as a pension.
        if (t.Contains("pension") || t.Contains("annuity") || t.Contains("retire"))
        {
            return InsuranceCategory.PensionAnnuity;
        }
        if (t.Contains("child"))
        {
            return InsuranceCategory.ChildPlan;
        }
        if (t.Contains("whole life"))
        {
            return InsuranceCategory.WholeLife;
        }
        if (t.Contains("endowment") || t.Contains("jeevan"))
        {
            return InsuranceCategory.Endowment;
        }
        // "term" is checked last, so a name that mentions a term alongside a more specific keyword
        // takes the specific category.
        if (t.Contains("term"))
        {
            return InsuranceCategory.Term;
        }
        return null;
    }

    /// <summary>
    /// Maps a premium-paying mode onto TeldaRex's buckets. An unfamiliar cadence is no
    /// premium frequency at all — better to leave the frequency blank than guess and skew
    /// the reminders. "Half-yearly" is checked before the yearly words so it isn't read
    /// as yearly.
    /// </summary>
    public static PremiumFrequency? ParseFrequency(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        var t = s.ToLowerInvariant();
        // "Single" is checked first, so "single premium" is never read as anything else.
        if (t.Contains("single") || t.Contains("one time") || t.Contains("one-time"))
        {
            return PremiumFrequency.Single;
        }
        // "Half yearly" contains "year", so this test must stay ahead of the yearly one.
        if (t.Contains("half") || t.Contains("semi"))
        {
            return PremiumFrequency.HalfYearly;
        }
        if (t.Contains("quarter") || t.Contains("qtr") || t.Contains("qtly"))
        {
            return PremiumFrequency.Quarterly;
        }
        if (t.Contains("month"))
        {
            return PremiumFrequency.Monthly;
        }
        if (t.Contains("year") || t.Contains("annual"))
        {
            return PremiumFrequency.Yearly;
        }
        return null;
    }

    /// <summary>
    /// A date two ways, exact formats first so an ISO date isn't shaken by a relaxed
    /// parser, then a general parse; both use the invariant culture.
    /// </summary>
    public static System.DateOnly? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        var t = s.Trim();
        // The exact formats run first with day-first order. "03/04/2020" is 3 April, because the
        // invariant fallback would read it month-first. MMM uses the invariant culture's English
        // month abbreviations, so "05 Jan 2021" parses.
        if (System.DateOnly.TryParseExact(t, DateFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ||
            System.DateOnly.TryParse(t, System.Globalization.CultureInfo.InvariantCulture, out d))
        {
            return d;
        }

        return null;
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static decimal? Positive(decimal? v) => v is > 0 ? v : null;
}
