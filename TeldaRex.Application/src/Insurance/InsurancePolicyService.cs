/*
 * Manages a household's insurance policies through the database context: listing, detail views,
 * cover totals, create, edit, delete, status changes and cash-value links. Every write that can
 * change premiums first applies the input to the tracked entity, then calls the premium schedule
 * sync, then saves once, then raises the reminder replan signal. Because the replan runs only
 * after the save, it always sees committed data. Insurer resolution can add a new register entry
 * that is persisted by the same save. Every read and write is scoped by household id, except the
 * insurer register and the id-only summary lookup in GetAsync.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Notifications;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Insurance;

/// <summary>
/// Maintains insurance policies: the register, the policy record, and its premium schedule.
/// The purchase transaction and each premium payment live in the shared transaction form against an
/// insurance category; this service owns everything around them.
/// </summary>
public sealed class InsurancePolicyService : IInsurancePolicyService
{
    /// <summary>
    /// Collaborators: _premiums rewrites the open premium schedule for a policy, _replan is told
    /// after each committed change, and _documents is passed to PolicyDocumentService.Describe to
    /// describe stored copies.
    /// </summary>
    private readonly ITeldaRexDbContext _db;
    private readonly IPremiumScheduleSync _premiums;
    private readonly IReminderReplanSignal _replan;
    private readonly PolicyDocumentLocation _documents;

    public InsurancePolicyService(ITeldaRexDbContext db, IPremiumScheduleSync premiums,
        IReminderReplanSignal replan, PolicyDocumentLocation documents)
    {
        _db = db;
        _premiums = premiums;
        _replan = replan;
        _documents = documents;
    }

    /// <summary>
    /// Orders by the Status enum's declared order, then puts policies with no due date last (false
    /// sorts before true), then earliest due date, then plan name.
    /// </summary>
    public async Task<IReadOnlyList<PolicySummary>> ListAsync(Guid householdId, CancellationToken ct = default)
        => await Summaries(_db.InsurancePolicies.Where(p => p.HouseholdId == householdId)
                .OrderBy(p => p.Status).ThenBy(p => p.NextPremiumDueDate == null).ThenBy(p => p.NextPremiumDueDate)
                .ThenBy(p => p.PlanName))
            .ToListAsync(ct);

    /// <summary>
    /// Returns null when the id is unknown or belongs to another household, so a caller cannot read
    /// across households.
    /// </summary>
    public async Task<PolicyDetail?> GetAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var p = await _db.InsurancePolicies
            .Include(x => x.Institution).Include(x => x.Member)
            .Include(x => x.PayingAccount).Include(x => x.LinkedAccount).Include(x => x.LinkedManualAsset)
            .FirstOrDefaultAsync(x => x.Id == id && x.HouseholdId == householdId, ct);
        if (p is null) return null;

        // The whole document history — the current copy and every one it replaced — so the drawer
        // can offer to open each. A superseded copy is older proof of the same policy, not
        // something to lose.
        var docs = (await _db.PolicyDocuments.Where(d => d.PolicyId == id && d.Status == DocumentExtractionStatus.Committed)
                .ToListAsync(ct))
            .OrderByDescending(d => d.CreatedUtc).ToList();

        // Builds the summary by running the shared projection again, so the list and the detail
        // view show the same summary fields; the household check on p above comes first.
        var summary = await Summaries(_db.InsurancePolicies.Where(x => x.Id == id)).FirstAsync(ct);
        decimal? cash = null;
        // An account link takes precedence. Cash value is its newest valuation snapshot, or the
        // account's opening balance when it has none. A manual asset has no such fallback, so with
        // no snapshot the value stays null.
        if (p.LinkedAccountId is { } acc)
            cash = await SnapshotOrder.NewestFirst(_db.ValuationSnapshots.Where(v => v.AccountId == acc))
                       .Select(v => (decimal?)v.Value).FirstOrDefaultAsync(ct)
                   ?? p.LinkedAccount?.OpeningBalance;
        else if (p.LinkedManualAssetId is { } asset)
            cash = await SnapshotOrder.NewestFirst(_db.ValuationSnapshots.Where(v => v.ManualAssetId == asset))
                .Select(v => (decimal?)v.Value).FirstOrDefaultAsync(ct);

        return new PolicyDetail(summary,
            p.InstitutionId, p.MemberId, p.Uin, p.InsuredNames, p.Nominee, p.PremiumPayingTermYears, p.StartDate,
            p.PolicyTermYears, p.RidersJson, p.SurvivalBenefitsJson,
            p.PayingAccountId, p.PayingAccount?.Name, p.LinkedAccountId, p.LinkedAccount?.Name,
            p.LinkedManualAssetId, p.LinkedManualAsset?.Name, cash, p.ExtractionConfidence, p.Notes,
            docs.Select(d => PolicyDocumentService.Describe(d, _documents)).ToList());
    }

    /// <summary>
    /// Only Active policies count, and a null sum assured adds 0. The annual premium is the amount
    /// times PerYear of its frequency; if PerYear gave 4, a 2,500 premium would add 10,000.
    /// </summary>
    public async Task<CoverTotals> CoverTotalsAsync(Guid householdId, CancellationToken ct = default)
    {
        var active = await _db.InsurancePolicies
            .Where(p => p.HouseholdId == householdId && p.Status == PolicyStatus.Active)
            .Select(p => new { p.Category, p.SumAssured, p.PremiumAmount, p.PremiumFrequency })
            .ToListAsync(ct);
        return new CoverTotals(
            active.Where(p => p.Category.IsLife()).Sum(p => p.SumAssured ?? 0m),
            active.Where(p => p.Category.IsHealth()).Sum(p => p.SumAssured ?? 0m),
            active.Sum(p => p.PremiumAmount * p.PremiumFrequency.PerYear()),
            active.Count);
    }

    /// <summary>
    /// The steps run in a fixed order: validate before anything is tracked, apply (which may add an
    /// insurer), add, sync premiums, then save once so the policy, insurer and schedule commit
    /// together.
    /// </summary>
    public async Task<Guid> AddAsync(Guid householdId, PolicyInput input, CancellationToken ct = default)
    {
        Validate(input);
        var policy = new InsurancePolicy { HouseholdId = householdId, PlanName = input.PlanName.Trim() };
        await ApplyAsync(policy, input, ct);
        _db.InsurancePolicies.Add(policy);
        await _premiums.SyncAsync(policy, ct);
        await _db.SaveChangesAsync(ct);
        _replan.NotifyChanged();
        return policy.Id;
    }

    public async Task UpdateAsync(Guid householdId, Guid id, PolicyInput input, CancellationToken ct = default)
    {
        Validate(input);
        // Throws InvalidOperationException when the policy is not in this household, before any
        // change is applied.
        var policy = await FindAsync(householdId, id, ct);
        await ApplyAsync(policy, input, ct);
        // An edit may move the premium date or set a fresh one; the open schedule and its
        // reminder are rewritten to match. Paid history is untouched.
        await _premiums.SyncAsync(policy, ct);
        await _db.SaveChangesAsync(ct);
        _replan.NotifyChanged();
    }

    /// <summary>
    /// Returns false when the policy is not found for this household. Pending scheduled premiums
    /// are deleted and pending notifications whose SourceId is this policy are dismissed, not
    /// deleted. Scheduled rows with any other status are left as they are.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var p = await _db.InsurancePolicies.FirstOrDefaultAsync(p => p.Id == id && p.HouseholdId == householdId, ct);
        if (p is null) return false;
        var open = await _db.ScheduledTransactions.Where(s => s.InsurancePolicyId == id
                                                            && s.Status == ScheduledTransactionStatus.Pending).ToListAsync(ct);
        _db.ScheduledTransactions.RemoveRange(open);
        foreach (var n in await _db.Notifications.Where(n => n.SourceId == id
                                                          && n.Status == NotificationStatus.Pending).ToListAsync(ct))
            n.Status = NotificationStatus.Dismissed;
        _db.InsurancePolicies.Remove(p);
        await _db.SaveChangesAsync(ct);
        _replan.NotifyChanged();
        return true;
    }

    /// <summary>
    /// Any status value is accepted. The sync then rewrites the open schedule to suit the new
    /// status, and it all commits in one save.
    /// </summary>
    public async Task SetStatusAsync(Guid householdId, Guid id, PolicyStatus status, CancellationToken ct = default)
    {
        var p = await FindAsync(householdId, id, ct);
        p.Status = status;
        await _premiums.SyncAsync(p, ct);      // a lapsed or surrendered policy stops being premium obligation
        await _db.SaveChangesAsync(ct);
        _replan.NotifyChanged();
    }

    /// <summary>
    /// Passing both ids as null clears the link and passes every check. Otherwise the category must
    /// carry cash value, only one target may be given, and that target must belong to this
    /// household.
    /// </summary>
    public async Task LinkCashValueAsync(Guid householdId, Guid id, Guid? accountId, Guid? manualAssetId,
        CancellationToken ct = default)
    {
        var policy = await FindAsync(householdId, id, ct);
        if ((accountId is not null || manualAssetId is not null) && !policy.Category.HasCashValue())
            throw new InvalidOperationException(
                $"A {policy.Category} policy has no cash value to carry in net worth.");
        if (accountId is not null && manualAssetId is not null)
            throw new InvalidOperationException("Link either an account or a manual asset, not both.");
        if (accountId is { } acc && !await _db.Accounts.AnyAsync(a => a.Id == acc && a.HouseholdId == householdId, ct))
            throw new InvalidOperationException("That account was not found.");
        if (manualAssetId is { } asset && !await _db.ManualAssets.AnyAsync(a => a.Id == asset && a.HouseholdId == householdId, ct))
            throw new InvalidOperationException("That asset was not found.");
        policy.LinkedAccountId = accountId;
        policy.LinkedManualAssetId = manualAssetId;
        // No premium sync or replan here, because only the link fields change.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Lists the shared insurer register, not one household's. Rows are fetched as an anonymous
    /// type and turned into tuples in memory after ToListAsync.
    /// </summary>
    public async Task<IReadOnlyList<(Guid Id, string Name)>> ListInsurersAsync(CancellationToken ct = default)
        => (await _db.Institutions.Where(i => i.Kind == InstitutionKind.Insurer)
                .OrderBy(i => i.DisplayName).Select(r => new { r.Id, r.DisplayName }).ToListAsync(ct))
            .Select(r => (r.Id, r.DisplayName)).ToList();

    /// <summary>
    /// Only savings and current accounts are candidates. With none it returns null; with exactly
    /// one, that account is the answer.
    /// </summary>
    public async Task<Guid?> SuggestPayingAccountAsync(Guid householdId, CancellationToken ct = default)
    {
        var banks = await _db.Accounts
            .Where(a => a.HouseholdId == householdId && (a.Type == AccountType.Savings || a.Type == AccountType.Current))
            .Select(a => a.Id).ToListAsync(ct);
        if (banks.Count == 1) return banks[0];        // one bank account — nothing to decide
        if (banks.Count == 0) return null;

        // A premium is a recurring payment, so the account paying policies most often is the one to
        // default to. Only policies whose premiums point at one of this household's accounts count.
        var paid = await _db.InsurancePolicies
            .Where(p => p.HouseholdId == householdId && p.PayingAccountId != null
                     && banks.Contains(p.PayingAccountId!.Value))
            .Select(p => new { p.PayingAccountId, p.ModifiedUtc }).ToListAsync(ct);
        // Picks the paying account of the policy modified most recently among those paying from a
        // candidate account; it does not count how often each account is used.
        var recentlyPaid = paid.OrderByDescending(p => p.ModifiedUtc).Select(p => p.PayingAccountId).FirstOrDefault();
        if (recentlyPaid is not null) return recentlyPaid;

        // No policy has gone through this yet. A purchase — the policy's price, once, paid up
        // front — is a transaction against the insurance category, so falls back to what the
        // household has already coded its insurance outflows to.
        var insurance = await _db.Categories
            .Where(c => c.HouseholdId == householdId
                     && (c.Name == "Insurance" || (c.Parent != null && c.Parent.Name == "Insurance")))
            .Select(c => c.Id).ToListAsync(ct);
        // The most recent outflow (negative amount) from a candidate account coded to one of those
        // categories decides the account.
        var paidFrom = await _db.Transactions
            .Where(t => t.HouseholdId == householdId && t.Amount < 0 && banks.Contains(t.AccountId)
                     && t.CategoryId != null && insurance.Contains(t.CategoryId!.Value))
            .OrderByDescending(t => t.PostedDate).Select(t => (Guid?)t.AccountId).FirstOrDefaultAsync(ct);
        if (paidFrom is not null) return paidFrom;

        // Last data-driven step: the candidate account with the most outflows of any category.
        // With no outflows at all, the first id in the unordered candidate list is returned.
        var coded = await _db.Transactions
            .Where(t => t.HouseholdId == householdId && t.Amount < 0 && banks.Contains(t.AccountId))
            .GroupBy(t => t.AccountId).OrderByDescending(g => g.Count()).Select(g => (Guid?)g.Key)
            .FirstOrDefaultAsync(ct);
        return coded ?? banks[0];
    }

    /// <summary>
    /// Resolves the insurer a policy is with, creating a register entry when none is picked.
    /// Insurance companies live in the shared register and are usually typed rather
    /// than chosen — so typing a name files the insurer for next time instead of losing it.
    /// </summary>
    public async Task<Guid?> ResolveInsurerAsync(Guid? institutionId, string? insurerName, CancellationToken ct)
    {
        // A given id is kept if it exists in the register, whatever its Kind. An unknown id falls
        // through to the typed name, and a blank name then yields null.
        if (institutionId is { } id && await _db.Institutions.AnyAsync(i => i.Id == id, ct)) return id;
        var name = insurerName?.Trim();
        if (string.IsNullOrEmpty(name)) return null;

        // Matches an existing insurer by display name, ignoring case, so "alpha life" reuses
        // "Alpha Life" instead of adding a duplicate.
        var existing = await _db.Institutions.FirstOrDefaultAsync(
            i => i.Kind == InstitutionKind.Insurer && i.DisplayName.ToLower() == name.ToLower(), ct);
        if (existing is not null) return existing.Id;

        var code = CodeFor(name);
        // When the derived code is already taken, it gets an underscore and six upper-case hex
        // characters from a new Guid, so it no longer collides.
        var clash = await _db.Institutions.AnyAsync(i => i.Code == code, ct);
        var made = new Institution
        {
            Code = clash ? code + "_" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant() : code,
            DisplayName = name,
            Kind = InstitutionKind.Insurer,
        };
        // The new entry is only added to the context. The caller's SaveChangesAsync persists it
        // along with the policy.
        _db.Institutions.Add(made);
        return made.Id;
    }

    /// <summary>
    /// Overwrites every editable field from the input, so an update sends the whole policy rather
    /// than a partial patch. Free-text fields go through Blank.
    /// </summary>
    private async Task ApplyAsync(InsurancePolicy p, PolicyInput input, CancellationToken ct)
    {
        p.Category = input.Category;
        p.PlanName = input.PlanName.Trim();
        p.InstitutionId = await ResolveInsurerAsync(input.InstitutionId, input.InsurerName, ct);
        p.MemberId = input.MemberId;
        p.PolicyNumber = Blank(input.PolicyNumber);
        p.Uin = Blank(input.Uin);
        p.SumAssured = input.SumAssured;
        // Insured names are trimmed, blanks are dropped, and exact duplicates are removed; names
        // differing only in case are both kept.
        p.InsuredNames = input.InsuredNames.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct().ToList();
        p.Nominee = Blank(input.Nominee);
        p.PremiumAmount = input.PremiumAmount;
        p.PremiumFrequency = input.PremiumFrequency;
        p.NextPremiumDueDate = input.NextPremiumDueDate;
        // A missing grace period takes the frequency's default; an explicit 0 is kept.
        p.GracePeriodDays = input.GracePeriodDays ?? input.PremiumFrequency.DefaultGraceDays();
        p.PremiumPayingTermYears = input.PremiumPayingTermYears;
        p.StartDate = input.StartDate;
        p.PolicyTermYears = input.PolicyTermYears;
        p.MaturityDate = input.MaturityDate;
        p.EndDate = input.EndDate;
        p.RidersJson = Blank(input.RidersJson);
        p.SurvivalBenefitsJson = Blank(input.SurvivalBenefitsJson);
        p.Status = input.Status;
        p.PayingAccountId = input.PayingAccountId;
        p.Notes = Blank(input.Notes);
        p.ExtractionConfidence = input.ExtractionConfidence;
        p.NeedsReview = input.NeedsReview;
        // Switching to a category without cash value drops any existing account or asset link,
        // which LinkCashValueAsync would now refuse.
        if (!p.Category.HasCashValue()) { p.LinkedAccountId = null; p.LinkedManualAssetId = null; }
        // Reloads the Institution navigation so it agrees with the InstitutionId just set.
        p.Institution = p.InstitutionId is { } iid
            ? await _db.Institutions.FirstOrDefaultAsync(i => i.Id == iid, ct)
            : null;
    }

    /// <summary>
    /// Null sum assured and null grace period pass, and zero is allowed for every amount; only
    /// negatives and a blank plan name are rejected.
    /// </summary>
    private static void Validate(PolicyInput input)
    {
        if (string.IsNullOrWhiteSpace(input.PlanName))
            throw new ArgumentException("The policy needs a plan name.");
        if (input.PremiumAmount < 0)
            throw new ArgumentException("The premium cannot be negative.");
        if (input.SumAssured is < 0)
            throw new ArgumentException("The cover amount cannot be negative.");
        if (input.GracePeriodDays is < 0)
            throw new ArgumentException("The grace period cannot be negative.");
    }

    /// <summary>
    /// Includes Institution so callers and the premium sync get the tracked policy with its insurer
    /// loaded.
    /// </summary>
    private async Task<InsurancePolicy> FindAsync(Guid householdId, Guid id, CancellationToken ct)
        => await _db.InsurancePolicies.Include(p => p.Institution)
               .FirstOrDefaultAsync(p => p.Id == id && p.HouseholdId == householdId, ct)
           ?? throw new InvalidOperationException("Policy not found.");

    /// <summary>
    /// Stays an IQueryable so the projection runs in the database. The document count includes only
    /// committed copies, and MemberId is set through the initializer.
    /// </summary>
    private static IQueryable<PolicySummary> Summaries(IQueryable<InsurancePolicy> query)
        => query.Select(p => new PolicySummary(p.Id, p.Category, p.PlanName,
            p.Institution != null ? p.Institution.DisplayName : null, p.PolicyNumber,
            p.Member != null ? p.Member.DisplayName : null, p.SumAssured, p.PremiumAmount, p.PremiumFrequency,
            p.NextPremiumDueDate, p.GracePeriodDays, p.EndDate, p.MaturityDate, p.Status, p.NeedsReview,
            p.Documents.Count(d => d.Status == DocumentExtractionStatus.Committed)) { MemberId = p.MemberId });

    /// <summary>
    /// Turns empty or whitespace-only text into null and trims the rest, so optional fields never
    /// store blank strings.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Derives a register code. "Alpha &amp; Beta Life." upper-cases and maps symbols to
    /// "ALPHA___BETA_LIFE_". The loop collapses runs to "ALPHA_BETA_LIFE_", and the trim gives
    /// "ALPHA_BETA_LIFE". A name of symbols alone gives "INSURER", and codes are cut at 48
    /// characters.
    /// </summary>
    private static string CodeFor(string name)
    {
        var s = new string(name.ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        while (s.Contains("__", StringComparison.Ordinal)) s = s.Replace("__", "_", StringComparison.Ordinal);
        var trimmed = s.Trim('_');
        return trimmed.Length == 0 ? "INSURER" : trimmed[..Math.Min(trimmed.Length, 48)];
    }
}
