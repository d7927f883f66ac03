using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TeldaRex.Domain.Properties;

namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>
/// Pulls a stage-wise construction-linked plan out of the loose lines a PDF offers: each
/// milestone with its share of consideration and, where the sheet carries one, its
/// GST rate, then the total, the agreement value the builder restates, and the charges
/// the sheet lists under their own headings.
///
/// PDFs rarely preserve table geometry, so the stages arrive one per line. A row's GST
/// is only read from its own cells when a header names the GST column; otherwise the
/// rate is the one a GST line states.
/// </summary>
public static partial class PaymentPlanTableParser
{
    public const string Source = "Parser";

    private static readonly string[] HeaderWords =
        ["milestone", "stage", "particulars", "description", "percentage", "% of", "amount", "payable", "schedule", "installment", "instalment", "gst", "due"];

    private static readonly string[] TotalWords = ["total", "grand total", "sum"];
    private static readonly string[] NoGstWords = ["no gst", "gst: no", "gst nil", "without gst", "exempt", "n/a"];
    private static readonly string[] ScheduleHeadings =
        ["payment schedule", "schedule of payment", "payment plan", "construction linked plan", "construction-linked plan"];
    private static readonly string[] CostHeadings =
        ["amount payable at", "amounts payable at", "amount payable on", "amounts payable on", "amount payable before", "amounts payable before", "other charges", "additional charges", "charges payable"];
    private static readonly string[] TermsHeadings = ["terms & conditions", "terms and conditions", "terms & condition", "terms and condition"];

    /// <summary>
    /// Stated consideration labels — "Total Unit value: 51,011,218.00".
    /// </summary>
    private static readonly string[] StatedValueLabels =
        ["total unit value", "agreement value", "total sale consideration", "sale consideration", "total consideration", "total cost of the apartment", "total cost of apartment", "total cost of the unit", "total cost of the flat"];
    private static readonly string[] NoiseStarts = ["print date", "printed on", "printed by"];
    private static readonly string[] PersonalWords = ["contact", "phone", "mobile", "email", "e-mail", "pan no", "gstin", "aadhaar", "aadhar"];

    // "%" — "18%" or "0.50 %"; the look-behind keeps the tail of a longer number out of it.
    [GeneratedRegex(@"(?<![\d.])(\d{1,3}(?:\.\d{1,2})?)\s*%", RegexOptions.CultureInvariant)]
    private static partial Regex PercentToken();

    // An amount — groups of thousands ("4,408", "4,408.00") or a bare 4+ digit figure, either
    // optionally led by ₹/Rs/INR. Shorter bare numbers are not read as money, and a figure
    // wearing a "%" never counts as one.
    [GeneratedRegex(@"(?:₹|Rs\.?|INR)?\s*(\d{1,3}(?:,\d{2,3})+(?:\.\d{1,2})?|\d{4,}(?:\.\d{1,2})?)(?!\s*%)", RegexOptions.CultureInvariant)]
    private static partial Regex AmountToken();

    // A demand date — "18-12-2024", "18.12.2024", "18 Dec 2024" or "Mar-2014".
    [GeneratedRegex(@"\b(\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}|\d{1,2}\s+[A-Za-z]{3,9}\s+\d{4}|[A-Za-z]{3,9}[\s-]\d{4})\b", RegexOptions.CultureInvariant)]
    private static partial Regex DateToken();

    // A mobile number is exactly ten digits beginning 6-9, optionally led by +91.
    [GeneratedRegex(@"(?<![\d,.])(?:\+?91[\s-]?)?[6-9]\d{9}(?![\d,.])", RegexOptions.CultureInvariant)]
    private static partial Regex PhoneToken();

    // A trailing "GST @ 18%" on a charge's label.
    [GeneratedRegex(@"[,\s]*gst\s*@?\s*(?:\d{1,2}(?:\.\d+)?\s*%)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TrailingGst();

    [GeneratedRegex(@"^page\s+\d+(?:\s+of\s+\d+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex PageFooter();

    // "Stage 1 40,000 10%" — the serial that opens a row, optionally led by "stage",
    // "milestone", "sl.", "s. no." and the like.
    [GeneratedRegex(@"^\s*(?:(?:stage|milestone|sl\.?|si\.?|s\.?\s*no\.?|sr\.?\s*no\.?)\s*)?(\d{1,2})[.):\-\s]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingNumber();

    /// <summary>
    /// The draft when the lines carry a schedule, otherwise null. When a heading names the
    /// schedule the parse first runs from that heading on; if that finds no schedule, the
    /// whole text is read as one.
    /// </summary>
    public static PaymentPlanDraft? TryParse(IReadOnlyList<(int Page, string Text)> lines, decimal? agreementValue = null)
    {
        // Zero or negative is treated as no agreement value, so a caller's default cannot become
        // the basis for validation or the mismatch note.
        if (agreementValue is <= 0m) agreementValue = null;

        var draft = lines.Any(l => IsScheduleHeading(l.Text.Trim().ToLowerInvariant()))
            ? Parse(lines, agreementValue, named: true)
            : null;
        // A named parse that comes back null (fewer than two stages after the heading) falls back
        // to reading every line as schedule, so a heading the sheet only mentions in passing
        // cannot hide the table.
        return draft ?? Parse(lines, agreementValue, named: false);
    }

    private static PaymentPlanDraft? Parse(IReadOnlyList<(int Page, string Text)> lines, decimal? agreementValue, bool named)
    {
        var rows = new List<PlanRowDraft>();
        var rowGst = new List<decimal?>();
        var costLines = new List<PlanCostLineDraft>();
        decimal? stated = null, tableTotal = null, totalAmount = null, planRate = null;
        var columns = Array.Empty<Column>();
        var scheduleHeaded = false;
        var gstHeaded = false;
        // With no heading, lines count as stages from the first one; with a heading, everything
        // above it is skipped as Before.
        var section = named ? Section.Before : Section.Schedule;
        string? costSection = null;
        var serial = 0;

        foreach (var (page, raw) in lines)
        {
            var text = raw.Trim();
            if (text.Length < 3) continue;
            var lower = text.ToLowerInvariant();
            // Done is set by a terms heading; every later line is dropped, even a fresh schedule
            // heading.
            if (section == Section.Done) break;

            if (NoiseStarts.Any(lower.StartsWith) || PageFooter().IsMatch(lower)) continue;

            // The terms below the schedule are not part of it; read on, their clauses would
            // turn into stages and charges.
            if (TermsHeadings.Any(lower.Contains) && !AmountToken().IsMatch(text))
            {
                section = Section.Done;
                continue;
            }

            // The base consideration, stated above the schedule — "Total Unit value :
            // 51,011,218.00". The first statement wins.
            if (StatedValueLabels.Any(lower.Contains) && !PercentToken().IsMatch(text))
            {
                var statedAmounts = Amounts(text);
                if (statedAmounts is { Count: > 0 })
                {
                    // The last amount on the line is taken, so a label carrying a figure of its
                    // own before the value does not win; ??= keeps the first such line and ignores
                    // later restatements.
                    stated ??= statedAmounts[^1];
                    continue;
                }
            }

            if (named && IsScheduleHeading(lower))
            {
                // Once a header row has been seen under the schedule, a repeated heading
                // does not wipe the stages read so far.
                if (!scheduleHeaded)
                {
                    rows.Clear();
                    rowGst.Clear();
                    serial = 0;
                }
                section = Section.Schedule;
                columns = [];
                continue;
            }

            if (IsCostHeading(lower, text))
            {
                section = Section.Costs;
                costSection = Heading(text);
                columns = [];
                continue;
            }

            // A line stating the GST rate sets the plan's rate rather than adding a stage.
            if (lower.Contains("gst"))
            {
                var rate = PercentToken().Match(text);
                // "%of" is excluded so a share phrase like "10%of cost incl. gst" does not set the
                // rate; the rate must also be above 0 and at most 28 and the line must look like a
                // rate statement.
                if (rate.Success && rate.Index > lower.IndexOf("gst", StringComparison.Ordinal) && !lower.Contains("%of") && decimal.Parse(rate.Groups[1].Value, CultureInfo.InvariantCulture) is var rv && rv > 0 && rv <= 28 && IsGstRateLine(lower))
                {
                    // The first rate line wins; any rate read from row cells later replaces it.
                    planRate ??= rv;
                    continue;
                }
            }

            // The total line closes the schedule: its percent is the table's total share and
            // its first amount the total consideration.
            if (TotalWords.Any(lower.StartsWith))
            {
                // A total line before any stage (or outside the schedule) is ignored rather than
                // closing anything; only a total after at least one stage fixes tableTotal and
                // totalAmount.
                if (section == Section.Schedule && rows.Count > 0)
                {
                    var share = PercentToken().Match(text);
                    if (share.Success)
                        tableTotal ??= decimal.Parse(share.Groups[1].Value, CultureInfo.InvariantCulture);

                    var amounts = Amounts(text);
                    if (amounts is { Count: > 0 })
                        totalAmount ??= amounts[0];
                    // Between skips the lines after the total until a new schedule or cost heading
                    // reopens a section.
                    section = Section.Between;
                }
                else if (section == Section.Costs)
                {
                    section = Section.Between;
                }
                continue;
            }

            // Personal-detail lines are dropped even inside the schedule, so a phone or PAN line
            // never turns into a stage.
            if (section is Section.Before or Section.Between || PersonalWords.Any(lower.Contains))
                continue;

            var date = DateToken().Match(text);
            var percents = PercentToken().Matches(text);
            // Dates, percents and phone numbers are blanked to spaces before amounts are looked
            // for, so "18-12-2024", "18%" or a ten-digit mobile never reads as money, and match
            // offsets still line up with the raw text for NameOf.
            var amts = AmountToken().Matches(Blank(Blank(Blank(text, DateToken()), PercentToken()), PhoneToken()));
            var percent = percents.Count > 0 ? percents[0] : Match.Empty;
            var amount = amts.Count > 0 ? amts[0] : Match.Empty;

            // "Milestone | Percentage | Amount payable | Due date" heads the table; once the
            // schedule is running, another header re-fixes which column is which.
            if (!percent.Success && !amount.Success)
            {
                // Needs two words of the header vocabulary to count.
                if (HeaderWords.Count(lower.Contains) >= 2)
                {
                    // Only a header seen inside the schedule protects rows from a later repeated
                    // heading; one seen in Costs does not.
                    scheduleHeaded |= section == Section.Schedule;
                    var found = ColumnsOf(lower);
                    if (found is { Count: > 0 })
                    {
                        columns = [.. found];
                        gstHeaded |= columns.Contains(Column.Gst);
                    }
                }
                continue;
            }

            // A header naming its percent column, with no amount of its own.
            if (IsHeader(lower, percent.Success, amount.Success)) { scheduleHeaded |= section == Section.Schedule; continue; }

            if (section == Section.Costs)
            {
                // Charges under a cost heading are kept apart from the stages.
                if (CostLineOf(text, page, costSection, percents, amts) is { } line)
                    costLines.Add(line);
                continue;
            }

            // With a header whose columns match the row's percents, the share and the GST are
            // read from their own columns; with only a GST column named, the last percent is
            // the rate. Otherwise the first percent is the share.
            var shareCell = percent;
            decimal? gstRate = null;
            if (percents.Count > 1)
            {
                // Column positions are trusted only when the header named exactly as many percent
                // columns as the row carries; a row with a missing or extra percent falls back to
                // the first percent as the share.
                if (columns.Length == percents.Count)
                {
                    var shareAt = columns.ToList().IndexOf(Column.Share);
                    // ColumnsOf always adds a Share column when it finds any, so shareAt is
                    // non-negative here; the fallback to 0 keeps the index in range.
                    shareCell = percents[shareAt >= 0 ? shareAt : 0];
                    var gstColumn = columns.ToList().IndexOf(Column.Gst);
                    if (gstColumn >= 0) gstRate = PercentOf(percents[gstColumn]);
                }
                else if (gstHeaded)
                {
                    gstRate = PercentOf(percents[^1]);
                }
                // 28% is the ceiling of a rate card — anything above it is not a tax.
                if (gstRate is > 28) gstRate = null;
            }

            var name = NameOf(text, percent, amount);
            if (name.Length < 2) continue;

            var serialMatch = LeadingNumber().Match(text);
            // A row without its own serial takes the previous serial plus one, so "Stage 3"
            // followed by an unnumbered row gives 4.
            serial = serialMatch.Success ? int.Parse(serialMatch.Groups[1].Value, CultureInfo.InvariantCulture) : serial + 1;

            var due = date.Success ? PlanDraftMapper.ParseDate(Normalise(date.Groups[1].Value)) : null;

            // A rate read from the row's cells decides whether GST applies; without one the
            // row's own words do.
            var appliesGst = gstRate is { } gst ? gst > 0 : !NoGstWords.Any(lower.Contains);

            rows.Add(new PlanRowDraft(
                serial,
                name,
                shareCell.Success ? PercentOf(shareCell) : null,
                amount.Success ? ParseAmount(amount.Groups[1].Value) : null,
                appliesGst,
                due,
                1.0,
                page,
                text));
            rowGst.Add(gstRate);
        }

        // A single stage is not treated as a schedule; the caller gets null and, for a named
        // parse, the unnamed retry runs.
        if (rows.Count < 2) return null;

        var notes = new List<string>();

        // One GST rate governs a plan: the most common row rate becomes the plan's, and rows
        // charging another are noted.
        var rates = rowGst.OfType<decimal>().Where(x => x > 0).ToList();
        if (rates.Count > 0)
        {
            // Ties between equally common rates go to the lower rate: with 5%, 5%, 18%, 18% the
            // plan rate is 5% and the 18% rows are noted.
            var common = rates.GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
            planRate = common;
            var conflicting = rows.Zip(rowGst).Where(p => p.Second is > 0 && p.Second != common)
                .Select(p => $"{p.First.Name} ({p.Second:0.##}%)").ToList();
            if (conflicting.Count > 0)
                notes.Add($"The plan keeps one GST rate ({common:0.##}%), but the sheet charges {string.Join(", ", conflicting)}; adjust those demands when they come.");
        }

        // The agreement value given wins; otherwise the sheet's stated value or its total.
        var documentValue = stated ?? totalAmount;
        var agreement = agreementValue ?? documentValue;
        var issues = PaymentPlanValidator.Validate(rows.Select(r => r.ToRow()).ToList(), agreement);
        // Shares are summed only when every stage has one; a stage with only an amount leaves the
        // sum unknown and skips the total-share check.
        decimal? sumOfShares = rows.All(r => r.Percent is not null) ? rows.Sum(r => r.Percent!.Value) : null;
        var quality = 1.0;
        // A 0.05 point tolerance absorbs rounding in printed shares, e.g. stages summing to 99.98%
        // against a 100% total pass.
        if (tableTotal is { } total && sumOfShares is { } summed && Math.Abs(total - summed) > 0.05m)
        {
            quality = 0.6;
            notes.Add($"The stages add up to {summed:0.##}% but the document's total says {total:0.##}%; a row may have been missed.");
        }
        else if (issues.Any(i => i.IsError))
        {
            quality = 0.6;
        }

        // Differences of up to 1 (currency unit) are taken as rounding and not noted.
        if (documentValue is { } s && agreementValue is { } b && Math.Abs(s - b) > 1m)
            notes.Add($"The document {(stated is null ? "totals" : "states a unit value of")} {s:#,0} against an agreement value of {b:#,0}.");

        // Charges listed outside the schedule are reported for adding as the property's costs.
        if (costLines.Count > 0)
            notes.Add($"The sheet also lists {costLines.Count} charge{(costLines.Count == 1 ? "" : "s")} outside the schedule; {(costLines.Count == 1 ? "it is" : "they are")} below the stages to add as the property's costs.");

        return new PaymentPlanDraft(rows, planRate, agreement, Source, quality, notes, issues) { CostLines = costLines };
    }

    private enum Column { Share, Tds, Gst }

    private enum Section { Before, Schedule, Costs, Between, Done }

    /// <summary>
    /// A line of charges under a cost heading: its label is the text before the first amount,
    /// the payable is the larger of the first and last amounts, and the GST is the last rate
    /// after the first amount.
    /// </summary>
    private static PlanCostLineDraft? CostLineOf(string text, int page, string? section, MatchCollection percents, MatchCollection amounts)
    {
        if (amounts.Count == 0) return null;

        var amount = amounts[0];
        // The label is cut at the first amount's offset, which matches the raw text because
        // blanking kept lengths.
        var label = LeadingNumber().Replace(text[..amount.Index], "");
        label = TrailingGst().Replace(label, "").Trim(' ', '-', ':', '|', '.', ',', '\t');
        if (label.Length < 2) return null;

        var first = ParseAmount(amount.Groups[1].Value);
        var last = amounts.Count > 1 ? ParseAmount(amounts[^1].Groups[1].Value) : first;
        var gst = percents.Where(m => m.Index > amount.Index)
            .Select(PercentOf).Where(x => x > 0 && x <= 28).Cast<decimal?>().LastOrDefault();

        return new PlanCostLineDraft(label, Amount: first, GstPercent: gst,
            Payable: last < first ? first : last, Section: section, Kind: CostLineKinds.Guess(label), SourcePage: page, SourceLine: text);
    }

    /// <summary>
    /// Which column each header word names, in the order they appear on the header line.
    /// </summary>
    private static IReadOnlyList<Column>? ColumnsOf(string lower)
    {
        var found = new List<(int At, Column Kind)>();

        foreach (var share in new[] { "uv%", "uv %", "% of", "percentage", "share %" })
        {
            var at = lower.IndexOf(share, StringComparison.Ordinal);
            if (at >= 0) { found.Add((at, Column.Share)); break; }
        }

        var tds = lower.IndexOf("tds", StringComparison.Ordinal);
        if (tds >= 0) found.Add((tds, Column.Tds));

        // Only a GST rate header counts, not any word that merely contains "gst".
        foreach (var gst in new[] { "gst %", "gst%", "gst rate", "gst (%)" })
        {
            var at = lower.IndexOf(gst, StringComparison.Ordinal);
            if (at >= 0) { found.Add((at, Column.Gst)); break; }
        }

        // A header naming only TDS or GST gets a Share column placed first (position -1), so a
        // row's first percent is read as its share.
        if (!found.Any(f => f.Kind == Column.Share) && found.Count > 0)
            found.Add((-1, Column.Share));

        return [.. found.OrderBy(f => f.At).Select(f => f.Kind)];
    }

    /// <summary>
    /// "Payment schedule", "Construction Linked Plan" and kin name the schedule. A milestone
    /// line rides past it: too long for a heading, or carrying a large number.
    /// </summary>
    private static bool IsScheduleHeading(string lower) =>
        lower.Length < 60 && ScheduleHeadings.Any(lower.Contains) && !Regex.IsMatch(lower, @"\d{4,}|\d,\d");

    /// <summary>
    /// A heading over charges a sheet lists apart from its stages, carrying no amount or
    /// percent of its own.
    /// </summary>
    private static bool IsCostHeading(string lower, string text) =>
        lower.Length < 90 && CostHeadings.Any(lower.StartsWith) && !AmountToken().IsMatch(text) && !PercentToken().IsMatch(text);

    private static string Heading(string text)
    {
        var lower = text.Trim().ToLowerInvariant();
        // Callers pass lines of at least three characters, so lower[0] and lower[1..] are in
        // range.
        return char.ToUpperInvariant(lower[0]) + lower[1..];
    }

    /// <summary>
    /// A header: two words of the header vocabulary, no amount of its own, and a percent
    /// only where the line names a percent column.
    /// </summary>
    private static bool IsHeader(string lower, bool hasPercent, bool hasAmount) =>
        HeaderWords.Count(lower.Contains) >= 2
        && !hasAmount
        && (!hasPercent || lower.Contains("% of") || lower.Contains("percentage"));

    /// <summary>
    /// A line about the tax rate, not a stage: led by one of its words or phrased as the
    /// rate stating itself. The guard keeps a long stage line that merely mentions gst —
    /// "Stage 3 construction of 50% plinth, GST 12%, labour 8%" — out of the rate register.
    /// </summary>
    private static bool IsGstRateLine(string lower) =>
        lower.Length < 60 && (lower.StartsWith("gst") || lower.Contains("gst @") || lower.Contains("gst at") || lower.Contains("gst:") || lower.Contains("gst of"));

    /// <summary>Everything before the first percent or amount, less its serial and any date.</summary>
    private static string NameOf(string text, Match percent, Match amount)
    {
        var stop = text.Length;
        if (percent.Success) stop = Math.Min(stop, percent.Index);
        if (amount.Success) stop = Math.Min(stop, amount.Index);
        var name = text[..stop];
        // The serial and any date are stripped from the name, so "1. 18-12-2024 On booking" names
        // the stage "On booking".
        name = LeadingNumber().Replace(name, "");
        name = DateToken().Replace(name, "");
        return name.Trim(' ', '-', ':', '|', '.', ',', '\t');
    }

    private static List<decimal> Amounts(string text) =>
        AmountToken().Matches(Blank(Blank(Blank(text, DateToken()), PercentToken()), PhoneToken()))
            .Select(m => ParseAmount(m.Groups[1].Value)).ToList();

    private static decimal PercentOf(Match m) => decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>Blanks every match, keeping offsets so a name keeps its shape for detection.</summary>
    private static string Blank(string text, Regex token) => token.Replace(text, m => new string(' ', m.Length));

    private static decimal ParseAmount(string token) => decimal.Parse(token.Replace(",", ""), CultureInfo.InvariantCulture);

    /// <summary>Collapses runs of whitespace and turns dots into slashes.</summary>
    private static string Normalise(string date) =>
        Regex.Replace(date.Trim(), @"\s+", " ").Replace('.', '/');
}
