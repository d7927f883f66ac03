/*
 * Imports ITR e-filing JSON returns for a household, then lists, shows and deletes them. It also
 * checks an acknowledgement PDF against stored figures and estimates the current financial year's
 * tax from portfolio data. Import parses through the parser (Preview does the same without
 * saving), hashes the raw bytes to skip exact duplicates, and replaces an earlier return for the
 * same year and person. PDF validation extracts the text, finds the assessment year, picks the
 * matching return and sets PdfMatched once every checked line agrees. Every query filters by
 * householdId, so an id from another household gives null or false.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.TaxReturns;

/// <summary>Tax Center: ingest ITR e-filing JSON and surface filed liability + the manual CG engine's position.</summary>
public sealed class TaxCenterService
{
    private readonly ITeldaRexDbContext _db;
    private readonly ITaxReturnParser _parser;
    /// <summary>
    /// Supplies the per-financial-year figures used by GetCurrentPositionAsync.
    /// </summary>
    private readonly PortfolioAnalyticsService _portfolio;
    private readonly IPdfTextExtractor _pdfText;
    private readonly TimeProvider _clock;

    public TaxCenterService(ITeldaRexDbContext db, ITaxReturnParser parser, PortfolioAnalyticsService portfolio, IPdfTextExtractor pdfText, TimeProvider clock)
    {
        _db = db;
        _parser = parser;
        _portfolio = portfolio;
        _pdfText = pdfText;
        _clock = clock;
    }

    /// <summary>Parse a JSON file and return its details WITHOUT saving (preview before commit).</summary>
    public ParsedTaxReturn Preview(byte[] content, string fileName)
    {
        // Input the parser rejects becomes an InvalidOperationException carrying instructions for
        // the user, before any parsing is attempted.
        if (!_parser.CanParse(content))
            throw new InvalidOperationException(
                "This isn't an ITR e-filing JSON. On the income-tax portal, open your filed return and use “Download JSON”, then import that file.");
        return _parser.Parse(content, fileName);
    }

    public async Task<TaxImportResult> ImportAsync(Guid householdId, string fileName, byte[] content, CancellationToken ct = default, Guid? memberId = null)
    {
        // Runs first so an unreadable file throws before anything is hashed or queried.
        ParsedTaxReturn parsed = Preview(content, fileName);
        // Lowercase hex SHA-256 of the raw bytes. A file already stored for this household returns
        // (true, false, year) and writes nothing. A byte-different export of the same return
        // passes here and is caught by the year/person match below.
        string sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));

        if (await _db.TaxReturns.AnyAsync(t => t.HouseholdId == householdId && t.SourceSha256 == sha, ct))
            return new TaxImportResult(true, false, parsed.AssessmentYearStart);

        // One return per member per year — re-importing a member's year replaces only that member,
        // so a spouse's separate return never overwrites yours.
        var existing = await _db.TaxReturns.Include(t => t.Deductions)
            .FirstOrDefaultAsync(t => t.HouseholdId == householdId
                && t.AssessmentYearStart == parsed.AssessmentYearStart
                && ((t.MemberId == memberId && (memberId != null || parsed.Pan == null || t.Pan == null))
                    || (parsed.Pan != null && t.Pan == parsed.Pan)), ct);
        // The match also hits on the same PAN with a different or null memberId, so re-importing a
        // year under another member still replaces that PAN's earlier return. Without a member, a
        // return with another known PAN is another person's and stays.
        bool replaced = existing != null;
        // The removal and the insert are saved by the same SaveChangesAsync call. With no member
        // and no parsed PAN, the match takes a memberless return for that year whatever its PAN.
        if (existing != null) _db.TaxReturns.Remove(existing);

        var entity = Map(householdId, parsed, sha);
        // Set after Map because Map builds the entity only from parsed data.
        entity.MemberId = memberId;
        _db.TaxReturns.Add(entity);
        await _db.SaveChangesAsync(ct);
        return new TaxImportResult(false, replaced, parsed.AssessmentYearStart);
    }

    /// <summary>
    /// Newest assessment year first. The projection runs in the query, so deductions and raw JSON
    /// are not loaded.
    /// </summary>
    public async Task<IReadOnlyList<TaxReturnSummary>> ListReturnsAsync(Guid householdId, CancellationToken ct = default) =>
        await _db.TaxReturns.Where(t => t.HouseholdId == householdId)
            .OrderByDescending(t => t.AssessmentYearStart)
            .Select(t => new TaxReturnSummary(t.Id, t.AssessmentYearStart, t.FormType, t.Regime, t.GrossTotalIncome, t.TotalIncome,
                t.NetTaxLiability, t.TotalTaxesPaid, t.RefundDue, t.BalancePayable, t.PdfMatched))
            .ToListAsync(ct);

    public async Task<TaxReturnDetail?> GetReturnAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var t = await _db.TaxReturns.Include(x => x.Deductions)
            .FirstOrDefaultAsync(x => x.Id == id && x.HouseholdId == householdId, ct);
        if (t == null) return null;
        // Deduction lines are sorted largest first in memory after loading.
        return new TaxReturnDetail(t.Id, t.AssessmentYearStart, t.FormType, t.Regime, t.AssesseeName, t.Pan, t.AckNumber, t.FiledOn,
            t.SalaryIncome, t.HousePropertyIncome, t.ShortTermCapitalGains, t.LongTermCapitalGains, t.OtherSourcesIncome, t.BusinessProfessionIncome,
            t.GrossTotalIncome, t.TotalDeductions, t.ExemptIncome, t.TotalIncome,
            t.TaxOnTotalIncome, t.Rebate87A, t.Surcharge, t.HealthEduCess, t.GrossTaxLiability, t.NetTaxLiability,
            t.InterestAndFees, t.TotalTaxAndInterest,
            t.Tds, t.Tcs, t.AdvanceTax, t.SelfAssessmentTax, t.TotalTaxesPaid, t.RefundDue, t.BalancePayable,
            t.Deductions.OrderByDescending(d => d.Amount).Select(d => new TaxDeductionView(d.Section, d.Amount)).ToList());
    }

    /// <summary>
    /// Cross-check a return's acknowledgement PDF against stored figures (government-doc integration):
    /// PAN, form, ack number and the rupee tie-out. Renders nothing — pure read + one flag.
    /// </summary>
    public async Task<TaxPdfValidation> ValidatePdfAsync(Guid householdId, byte[] content, CancellationToken ct = default)
    {
        string text;
        try { text = _pdfText.Extract(content, null).FullText; }
        catch (Exception ex) { throw new InvalidOperationException("Couldn't read this as a PDF. If it's an ITR-V acknowledgement, re-download it from the portal — some downloads come out corrupted.", ex); }
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("This PDF has no readable text to cross-check.");

        // A result of 0 is treated as "no assessment year found".
        int ayStart = ItrPdfCrossCheck.ParseAssessmentYearStart(text);
        if (ayStart == 0) throw new InvalidOperationException("Couldn't find an assessment year in this PDF. Is it an ITR acknowledgement?");

        // With several members filing the same year, the return whose PAN appears in the PDF is
        // checked; if none appears, the first return for that year is used.
        var candidates = await _db.TaxReturns.Where(t => t.HouseholdId == householdId && t.AssessmentYearStart == ayStart).ToListAsync(ct);
        // The PAN may appear anywhere in the text, in any letter case. The query sets no order, so
        // the fallback "first" is whichever row the database returns first.
        var rt = candidates.FirstOrDefault(t => !string.IsNullOrEmpty(t.Pan) && text.Contains(t.Pan, StringComparison.OrdinalIgnoreCase))
            ?? candidates.FirstOrDefault();
        if (rt == null)
            return new TaxPdfValidation(false, ayStart, false, 0, 0, Array.Empty<TaxPdfCheckLine>(),
                $"No imported return for AY {ayStart}-{(ayStart + 1) % 100:00}. Import that year's JSON first, then re-check the PDF.");

        // The four stored rupee figures are checked by label, along with PAN, form label and ack
        // number; each resulting line reports Ok.
        var lines = ItrPdfCrossCheck.Build(text, rt.Pan, FormLabel(rt.FormType), rt.AckNumber,
            new (string Label, decimal Value)[]
            {
                ("Total income", rt.TotalIncome),
                ("Net tax payable", rt.NetTaxLiability),
                ("Total tax + interest", rt.TotalTaxAndInterest),
                ("Taxes paid", rt.TotalTaxesPaid),
            });

        int matched = lines.Count(l => l.Ok);
        // Zero lines count as not matched, so an empty check never passes. The flag is only ever
        // set here and never cleared, so a later failing check leaves it true.
        bool allMatched = lines.Count > 0 && matched == lines.Count;
        if (allMatched && !rt.PdfMatched)            // latch the integration badge once a pass is confirmed
        {
            rt.PdfMatched = true;
            await _db.SaveChangesAsync(ct);
        }

        // The first value is true whenever a return was found, even when some lines failed.
        return new TaxPdfValidation(true, ayStart, allMatched, matched, lines.Count, lines, null);
    }

    /// <summary>
    /// Any form type outside the four listed gets the plain "ITR" label.
    /// </summary>
    private static string FormLabel(TeldaRex.Domain.Enums.ItrFormType f) => f switch
    {
        TeldaRex.Domain.Enums.ItrFormType.Itr1 => "ITR-1",
        TeldaRex.Domain.Enums.ItrFormType.Itr2 => "ITR-2",
        TeldaRex.Domain.Enums.ItrFormType.Itr3 => "ITR-3",
        TeldaRex.Domain.Enums.ItrFormType.Itr4 => "ITR-4",
        _ => "ITR"
    };

    public async Task<bool> DeleteReturnAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var t = await _db.TaxReturns.FirstOrDefaultAsync(x => x.Id == id && x.HouseholdId == householdId, ct);
        // False for a missing id and for an id belonging to another household.
        if (t == null) return false;
        _db.TaxReturns.Remove(t);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Section-mapped estimate of the current financial year's expected tax, from local transactions.</summary>
    public async Task<CurrentTaxPosition> GetCurrentPositionAsync(Guid householdId, CancellationToken ct = default)
    {
        // Today is the local-time date of the clock's UTC now, so at 20:00 UTC a machine in a
        // UTC+5:30 zone already counts the next day.
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().LocalDateTime);
        int fyStart = TaxBucketCalculator.FinancialYearOf(today);
        var summary = await _portfolio.GetSummaryAsync(householdId, ct);
        var fy = summary.TaxYears.FirstOrDefault(y => y.FyStartYear == fyStart);
        // With no portfolio entry for this year, the result has no lines and zero amounts.
        if (fy == null)
            return new CurrentTaxPosition(fyStart, false, Array.Empty<TaxSectionLine>(), 0m, 0m);

        var rules = TaxBucketCalculator.RulesForFy(fyStart);
        // A net STCG loss is floored at zero tax, but its line still shows the negative amount.
        // LTCG tax uses EquityLtcgTaxable, while its line shows gross EquityLtcg.
        decimal stcgTax = Math.Max(0m, fy.EquityStcg) * rules.EquityStcgRate;
        decimal ltcgTax = fy.EquityLtcgTaxable * rules.EquityLtcgRate;
        decimal slabBase = Math.Max(0m, fy.SlabIncome + fy.DividendIncome);    // dividends at slab too
        // Slab income is taxed at a flat 30%: slab income 100000 plus dividends 20000 gives a base
        // of 120000 and a tax of 36000.
        decimal slabTax = slabBase * 0.30m;

        var lines = new List<TaxSectionLine>();
        if (fy.EquityStcg != 0) lines.Add(new TaxSectionLine("111A", "Short-term capital gains (equity)", fy.EquityStcg, $"{rules.EquityStcgRate:P0}", stcgTax));
        if (fy.EquityLtcg != 0) lines.Add(new TaxSectionLine("112A", $"Long-term capital gains (over ₹{rules.EquityLtcgExemption:N0} exempt)", fy.EquityLtcg, $"{rules.EquityLtcgRate:P1}", ltcgTax));
        if (slabBase != 0) lines.Add(new TaxSectionLine("Slab", "Dividends & debt/other gains (at slab)", slabBase, "slab", slabTax));

        // Taxable adds the raw values, negatives included, unlike the clamped slab base. The
        // reported tax is the portfolio's EstimatedTax, not the sum of the line taxes above.
        decimal taxable = fy.EquityStcg + fy.EquityLtcg + fy.SlabIncome + fy.DividendIncome;
        return new CurrentTaxPosition(fyStart, lines.Count > 0, lines, taxable, fy.EstimatedTax);
    }

    /// <summary>
    /// Copies the parsed figures one to one, stores the hash and raw JSON, and rebuilds the
    /// deductions as new lines; Id and MemberId are not set here.
    /// </summary>
    private static TaxReturn Map(Guid householdId, ParsedTaxReturn p, string sha) => new()
    {
        HouseholdId = householdId,
        AssessmentYearStart = p.AssessmentYearStart,
        FormType = p.FormType,
        Regime = p.Regime,
        AssesseeName = p.AssesseeName,
        Pan = p.Pan,
        AckNumber = p.AckNumber,
        FiledOn = p.FiledOn,
        SalaryIncome = p.SalaryIncome,
        HousePropertyIncome = p.HousePropertyIncome,
        ShortTermCapitalGains = p.ShortTermCapitalGains,
        LongTermCapitalGains = p.LongTermCapitalGains,
        OtherSourcesIncome = p.OtherSourcesIncome,
        BusinessProfessionIncome = p.BusinessProfessionIncome,
        GrossTotalIncome = p.GrossTotalIncome,
        TotalDeductions = p.TotalDeductions,
        ExemptIncome = p.ExemptIncome,
        TotalIncome = p.TotalIncome,
        TaxOnTotalIncome = p.TaxOnTotalIncome,
        Rebate87A = p.Rebate87A,
        Surcharge = p.Surcharge,
        HealthEduCess = p.HealthEduCess,
        GrossTaxLiability = p.GrossTaxLiability,
        NetTaxLiability = p.NetTaxLiability,
        InterestAndFees = p.InterestAndFees,
        TotalTaxAndInterest = p.TotalTaxAndInterest,
        Tds = p.Tds,
        Tcs = p.Tcs,
        AdvanceTax = p.AdvanceTax,
        SelfAssessmentTax = p.SelfAssessmentTax,
        TotalTaxesPaid = p.TotalTaxesPaid,
        RefundDue = p.RefundDue,
        BalancePayable = p.BalancePayable,
        SourceSha256 = sha,
        RawJson = p.RawJson,
        Deductions = p.Deductions.Select(d => new TaxDeductionLine { Section = d.Section, Amount = d.Amount }).ToList()
    };
}
