/*
 * Builds a fully populated sample household. It reuses a household already stored under the fixed
 * name when that household holds every kind of data the checks look for; otherwise it deletes it
 * and seeds a fresh one. EnsureDemoHouseholdAsync drives the whole flow: each Seed method adds
 * entities to the injected context in a set order, passing along the household id, account ids,
 * the category name-to-id map and the goal map, and one SaveChangesAsync writes them together.
 * Most transactions go through AddTypedTx, which shares a per-instance occurrence counter. Amounts
 * and days come from one fixed-seed random generator whose draws depend on call order. Most dates
 * are computed from today's date, so the data moves with the clock.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Insurance;
using TeldaRex.Application.StockPlans;
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.Demo;

/// <summary>
/// Holds two pieces of mutable state per instance, the occurrence counter and the random generator.
/// A second seeding run through the same instance continues both rather than restarting them.
/// </summary>
public sealed class DemoDataService(ITeldaRexDbContext db) : IDemoDataService
{
    /// <summary>
    /// The demo is found again purely by this name, so any household carrying it can be picked up,
    /// reused, or purged and rebuilt.
    /// </summary>
    public const string DemoHouseholdName = "Demo Household";

    /// <summary>
    /// Keyed by posting date, signed amount and description hash. The value is how many
    /// transactions with that key have already been added, and AddTypedTx stores it as
    /// OccurrenceIndex. For example, two identical food delivery orders on the same day for the
    /// same amount get indices 0 and 1.
    /// </summary>
    private readonly Dictionary<(DateOnly Date, decimal Amount, string Hash), int> _occ = [];
    /// <summary>
    /// Seed 7 makes the draw sequence repeatable, but each value depends on how many draws came
    /// before. Reordering Seed calls or adding a draw upstream therefore shifts every later amount
    /// and day. Month lengths and today's day also set the ranges, so results still vary with the
    /// run date.
    /// </summary>
    private readonly Random _rng = new(7);

    /// <summary>
    /// Returns the id of the demo household, either the existing one or a newly seeded one. Nothing
    /// is written until the final SaveChangesAsync except the purge, whose deletes run immediately.
    /// If seeding fails after a purge, the old demo is already gone and no replacement is stored.
    /// </summary>
    public async Task<Guid> EnsureDemoHouseholdAsync(CancellationToken ct = default)
    {
        // Lookup is by name only, so with several matches only the first one returned is examined.
        var existing = await db.Households.FirstOrDefaultAsync(h => h.Name == DemoHouseholdName, ct);
        if (existing is not null)
        {
            // The existing household is kept only if all seven checks pass. Because &&
            // short-circuits, the first missing kind of data skips the remaining queries and sends
            // the household to purge and rebuild. Each check matches something the seeding below
            // always creates, such as a sub-category, a goal-linked transaction or a loan offer.
            var hasData = await db.Members.AnyAsync(m => m.HouseholdId == existing.Id, ct)
                && await db.BudgetAmounts.AnyAsync(b => b.HouseholdId == existing.Id, ct)
                // The two-level category tree came in later phases: a household
                // seeded from the old flat list is replaced rather than patched.
                && await db.Categories.AnyAsync(c => c.HouseholdId == existing.Id && c.ParentId != null, ct)
                // Goals: a household seeded before the goal relationship had none.
                && await db.Transactions.AnyAsync(t => t.HouseholdId == existing.Id && t.SavingsGoalId != null, ct)
                // Insurance: a household seeded before policies existed has none.
                && await db.InsurancePolicies.AnyAsync(p => p.HouseholdId == existing.Id, ct)
                // Real-estate: a household seeded before properties existed has
                // no property to show.
                && await db.Properties.AnyAsync(p => p.HouseholdId == existing.Id, ct)
                // Loan offers: a household seeded before offers existed has no
                // quotes to compare.
                && await db.LoanOffers.AnyAsync(o => o.HouseholdId == existing.Id, ct);
            // Reuse path: the stored household is returned untouched and nothing else in this
            // method runs.
            if (hasData)
            {
                return existing.Id;
            }

            // Removes the stale household and everything under it before a new household with a
            // new id is created below.
            await PurgeDemoAsync(existing.Id, ct);
        }

        // The rupee amounts throughout the seeding assume this base currency; the share-plan
        // account and the foreign trades carry their own currency instead.
        var household = new Household { Name = DemoHouseholdName, BaseCurrency = "INR" };
        db.Households.Add(household);
        // This id is used as the foreign key on every row added below, all before any save
        // happens.
        var hh = household.Id;

        // Categories come first because later steps look names up in the returned map. An indexer
        // lookup for a name the map lacks throws KeyNotFoundException.
        var categories = SeedCategories(hh);

        // Three members. Arjun is the logged-in user; Priya and Aarav are
        // household members.
        var me = AddMember(hh, "Arjun", RelationshipType.Self);
        // The returned members' ids become account, policy and ownership owners later on; the
        // third member is added but never referenced again.
        var priya = AddMember(hh, "Priya", RelationshipType.Spouse);
        AddMember(hh, "Aarav", RelationshipType.Child);

        // Seven accounts are created here, plus a loan account inside SeedProperty. The savings
        // account and the card receive the year of activity, and the others receive trades,
        // snapshots or contributions.
        var icici = AddAccount(hh, "ICICI Savings", AccountType.Savings, AssetClass.Cash, "bank", "XXXXXXXX1234", me.Id);
        var card = AddAccount(hh, "HDFC Credit Card", AccountType.CreditCard, AssetClass.Cash, "card", "XXXXXXXXXXXX0085", priya.Id);
        // Credit limit for the utilisation tile.
        card.CreditLimit = 200000m;
        var zerodha = AddAccount(hh, "Zerodha", AccountType.Equity, AssetClass.EquityIndia, "chart", null, me.Id);
        var groww = AddAccount(hh, "Groww", AccountType.Equity, AssetClass.EquityIndia, "chart", null, priya.Id);
        var ibkr = AddAccount(hh, "Interactive Brokers", AccountType.Equity, AssetClass.EquityInternational, "chart", null, me.Id);
        var rsu = AddAccount(hh, "Microsoft RSUs", AccountType.RsuAccount, AssetClass.EquityInternational, "chart", null, me.Id);
        // Only the share-plan account has its currency set here; the other accounts leave it unset
        // in this method.
        rsu.Currency = "USD";
        var epf = AddAccount(hh, "EPF", AccountType.Epf, AssetClass.Retirement, "piggy-bank", null, me.Id);

        // 12 months of activity and a matching savings trend.
        SeedYearOfActivity(hh, icici.Id, card.Id, categories);
        // Draws from the shared generator after SeedYearOfActivity, so its snapshot increments
        // depend on how many draws the activity year used.
        SeedCashTrend(hh, icici.Id);
        SeedInvestments(hh, zerodha.Id, groww.Id, ibkr.Id, icici.Id, rsu.Id);
        // The returned asset is the endowment that SeedInsuranceAsync links its policy to, so this
        // call must come before that one.
        var licAsset = SeedManualAssets(hh);
        SeedProperty(hh, icici.Id, me.Id, priya.Id, categories);
        // Awaited because it queries the stored insurer institutions before adding policies.
        await SeedInsuranceAsync(hh, icici.Id, me.Id, priya.Id, licAsset.Id, categories, ct);
        var goals = SeedGoals(hh);
        // Needs the goal entities from SeedGoals to tag each contribution with a goal id.
        SeedGoalContributions(hh, icici.Id, goals);
        SeedBudgets(hh, categories);
        SeedProvidentFund(hh, epf.Id);

        SeedFiledReturns(hh, me.Id);

        // One save for everything added above. Related rows already point at each other through
        // ids read before this point.
        await db.SaveChangesAsync(ct);
        // Runs once the rows are saved, and only for the provident fund account, whose activity is
        // seeded purely as transactions with no snapshots.
        await EntryBalances.RebuildAsync(db, epf.Id, ct);

        // New household id, returned after the save and the rebuild.
        return hh;
    }

    /// <summary>
    /// Deletes every row of the household table by table with ExecuteDeleteAsync. Each delete goes
    /// straight to the database without loading entities or using the change tracker. The order
    /// puts rows that point at others ahead of the rows they point at: chat messages before
    /// conversations, document chunks and pages before documents, vests before grants, transactions
    /// before accounts, and members before the household.
    /// </summary>
    private async Task PurgeDemoAsync(Guid demoId, CancellationToken ct)
    {
        await db.PolicyChatMessages.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.AssistantMessages.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.AssistantConversations.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.PolicyDocumentChunks.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.PolicyDocumentPages.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.PolicyDocuments.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.Notifications.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.Attachments.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.FundingLines.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.LoanEvents.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.PropertyCostLines.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.LoanTerms.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.LoanOffers.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.BuilderDemands.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.PlanMilestones.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.PaymentPlans.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.ScheduledTransactions.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.Loans.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.Properties.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.InsurancePolicies.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.GrantVests.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.StockGrants.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.SecurityTransactions.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.Transactions.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.ValuationSnapshots.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.SavingsGoals.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.Budgets.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.BudgetAmounts.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.IncomePlanAmounts.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.SubscriptionOverrides.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.TaxTreatments.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.TaxAdjustments.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.TaxYearPlans.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.TaxPlanSnapshots.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.Accounts.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.ManualAssetTransactions.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.ManualAssets.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        // Sub-categories first: the self reference restricts deleting a parent
        // that still has children, and households predating sub-categories
        // have only top-level rows here.
        await db.Categories.Where(x => x.HouseholdId == demoId && x.ParentId != null).ExecuteDeleteAsync(ct);
        await db.Categories.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.TaxReturns.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        await db.Members.Where(x => x.HouseholdId == demoId).ExecuteDeleteAsync(ct);
        // The household row goes last and is matched on its own id rather than a HouseholdId
        // column.
        await db.Households.Where(x => x.Id == demoId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Builds the category tree from DefaultCategories.Tree and returns one map from name to id
    /// covering parents, children and the extra bills category. Names share one key space, so a
    /// later category with the same name as an earlier one overwrites its entry.
    /// </summary>
    private Dictionary<string, Guid> SeedCategories(Guid hh)
    {
        var map = new Dictionary<string, Guid>();
        foreach (var defaults in DefaultCategories.Tree)
        {
            // A top-level category takes icon, kind and necessity from its default entry.
            var parent = new Category
            {
                HouseholdId = hh,
                Name = defaults.Name,
                IconKey = defaults.Icon,
                Kind = defaults.Kind,
                Necessity = defaults.Necessity,
            };
            db.Categories.Add(parent);
            map[defaults.Name] = parent.Id;

            foreach (var sub in defaults.Subs)
            {
                // A child keeps the parent's kind but gets no icon. It is linked both through the
                // navigation and through ParentId copied from parent.Id.
                var child = new Category
                {
                    HouseholdId = hh,
                    Name = sub.Name,
                    Kind = defaults.Kind,
                    // A sub-category carries its own necessity.
                    Necessity = sub.Necessity,
                    Parent = parent,
                    ParentId = parent.Id,
                };
                db.Categories.Add(child);
                map[sub.Name] = child.Id;
            }
        }

        // One non-default category, marked essential.
        var bills = new Category
        {
            HouseholdId = hh,
            Name = "Bills & Utilities",
            IconKey = "bills",
            Necessity = CategoryNecessity.Need,
        };
        db.Categories.Add(bills);
        map[bills.Name] = bills.Id;

        return map;
    }

    /// <summary>
    /// Returns the tracked account so callers can set extra fields, such as the card's credit limit
    /// or the share-plan currency, before the save.
    /// </summary>
    private Account AddAccount(Guid hh, string name, AccountType type, AssetClass ac, string icon, string? number,
        Guid? memberId = null)
    {
        var a = new Account { HouseholdId = hh, Name = name, Type = type, AssetClass = ac, IconKey = icon, MaskedNumber = number, MemberId = memberId };
        db.Accounts.Add(a);
        return a;
    }

    /// <summary>
    /// Members get only a display name and relationship; accounts and policies refer to them by the
    /// returned entity's id.
    /// </summary>
    private Member AddMember(Guid hh, string name, RelationshipType relationship)
    {
        var member = new Member { HouseholdId = hh, DisplayName = name, Relationship = relationship };
        db.Members.Add(member);
        return member;
    }

    /// <summary>A transfer as two rows, one on each account, linked by a
    /// shared TransferGroupId.</summary>
    private void AddTransfer(Guid hh, Guid fromId, Guid toId, DateOnly date, decimal amount, string label)
    {
        // Both rows share this version 7 GUID as their group. The debit goes on the source account
        // and the credit on the destination, both typed Transfer and uncategorised. For example, a
        // 60000 transfer to a broker produces -60000 on savings and +60000 on the broker account.
        var group = Guid.CreateVersion7();
        AddTypedTx(hh, fromId, date, -amount, $"Transfer to {label}", TransactionType.Transfer, group);
        AddTypedTx(hh, toId, date, amount, $"Transfer from {label}", TransactionType.Transfer, group);
    }

    /// <summary>
    /// Seeds twelve months of salary, variable spending and recurring charges, then adds one
    /// settlement transfer from savings to the card.
    /// </summary>
    private void SeedYearOfActivity(Guid hh, Guid icici, Guid card, Dictionary<string, Guid> cat)
    {
        // Each entry gives the category name, the description, the amount range and how many times
        // a month it occurs.
        var spend = new[]
        {
            new Spend("Rent", "RENT PAYMENT", 25000, 25000, PerMonth: 1),
            new Spend("Electricity", "ELECTRICITY BILL", 1800, 4500, 1),
            new Spend("Mobile", "MOBILE RECHARGE", 399, 699, 1),
            new Spend("Maid", "UPI LAKSHMI MAID", 4000, 4000, 1),
            new Spend("Cook", "UPI SAROJA COOK", 6000, 6000, 1),
            new Spend("Supermarket & online", "BIGBASKET", 900, 2600, 4),
            new Spend("Food delivery", "SWIGGY ORDER", 250, 900, 4),
            new Spend("Restaurants", "RESTAURANT", 800, 3200, 2),
            new Spend("Shopping", "AMAZON PURCHASE", 500, 4500, 3),
            new Spend("Cab & auto", "UBER RIDE", 120, 520, 4),
            new Spend("Fuel", "FUEL", 1200, 3000, 1),
            new Spend("Medicines", "PHARMACY", 300, 1500, 1),
        };
        (string Category, string Desc, decimal Amount, int Day, int EveryNMonths)[] recurring =
        [
            ("Internet & TV", "ACT BROADBAND", 999m, 6, 1),
            ("Streaming", "NETFLIX", 499m, 3, 1),
            ("Streaming", "SPOTIFY", 119m, 18, 1),
            ("Apps & software", "ICLOUD STORAGE", 75m, 9, 1),
            ("Fitness & gym", "CULT FIT", 3000m, 12, 3),
        ];

        // All dates below are measured from this value, so the window shifts with the day the
        // seeding runs.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Card spend accumulates here and is settled once from savings at the
        // end, leaving ₹18K on the card.
        var cardDebt = 0m;

        // back counts down from 11 to 0, so months run oldest first and end with the current
        // month.
        for (var back = 11; back >= 0; back--)
        {
            // AddMonths is applied to the first of the month, so no month is clipped to a shorter
            // length.
            var monthStart = new DateOnly(today.Year, today.Month, 1).AddMonths(-back);
            var daysInMonth = DateTime.DaysInMonth(monthStart.Year, monthStart.Month);
            // Only the current month is cut short. If today is the 10th, its draws land on days 1
            // to 10, so no spend is dated after today.
            var maxDay = back == 0 ? Math.Min(today.Day, daysInMonth) : daysInMonth;
            // Salary is credited on the first of every month, twelve times in all.
            AddTx(hh, icici, monthStart, 180000m, "SALARY CREDIT", cat["Salary"]);

            foreach (var s in spend)
            {
                for (var i = 0; i < s.PerMonth; i++)
                {
                    // Next's upper bound is exclusive, hence maxDay + 1. The day becomes a date by
                    // offsetting the first of the month by day - 1.
                    var day = _rng.Next(1, maxDay + 1);
                    var date = monthStart.AddDays(Math.Clamp(day, 1, maxDay) - 1);
                    // The minus sign makes the spend a debit in AddTx. Electricity, for example,
                    // draws between 1800 and 4500 rounded to whole rupees, while Rent's equal
                    // bounds always give 25000.
                    var amt = -Math.Round(RandMoney(s.Min, s.Max), 0);
                    // These five categories are charged to the card and added to cardDebt; every
                    // other spend is paid from savings.
                    var isCardSpend = s.Category is "Shopping" or "Food delivery" or "Restaurants"
                        or "Streaming" or "Supermarket & online";
                    AddTx(hh, isCardSpend ? card : icici, date, amt, s.Desc, cat[s.Category]);
                    if (isCardSpend) cardDebt += -amt;
                }
            }

            // A charge runs in months where back is a multiple of its interval. The three-monthly
            // gym fee lands at back 9, 6, 3 and 0, four times in the year, while interval-1
            // entries run every month. All recurring charges go on the card on their fixed day.
            foreach (var s in recurring.Where(p => back % p.EveryNMonths == 0))
            {
                var date = monthStart.AddDays(s.Day - 1);
                // Skips a charge whose day in the current month is still ahead, such as the day-18
                // one when today is the 10th.
                if (date > today) continue;
                AddTx(hh, card, date, -s.Amount, s.Desc, cat[s.Category]);
                cardDebt += s.Amount;
            }
        }

        // Amazon Prime: a yearly charge, taken 14 and 2 months ago.
        foreach (var back in new[] { 14, 2 })
        {
            // The 14-month-old charge falls before the twelve-month window seeded above, yet it
            // still adds to cardDebt.
            var date = today.AddMonths(-back);
            AddTx(hh, card, date, -1499m, "AMAZON PRIME", cat["Memberships & clubs"]);
            cardDebt += 1499m;
        }

        // Pays off everything above 18000 from savings, dated three days ago and rounded to whole
        // rupees. For example, 250000 of card spend gives a 232000 transfer. If card spend is
        // 18000 or less, no transfer is added and the whole amount stays on the card.
        var settled = cardDebt - 18000m;
        if (settled > 0)
        {
            AddTransfer(hh, icici, card, today.AddDays(-3), Math.Round(settled, 0), "HDFC Credit Card");
        }
    }

    /// <summary>
    /// Gives a uniform value in [lo, hi) because NextDouble is below 1. Callers round the result,
    /// so the top bound can still appear after rounding.
    /// </summary>
    private decimal RandMoney(decimal lo, decimal hi) => lo + (decimal)_rng.NextDouble() * (hi - lo);

    // The sign of the amount picks credit or debit.
    private void AddTx(Guid hh, Guid accountId, DateOnly date, decimal amount, string desc, Guid categoryId) =>
        AddTypedTx(hh, accountId, date, amount, desc, amount >= 0 ? TransactionType.Credit : TransactionType.Debit, null, categoryId);

    // OccurrenceIndex counts repeats of the same (date, amount, description hash).
    private void AddTypedTx(Guid hh, Guid accountId, DateOnly date, decimal amount, string desc,
        TransactionType type, Guid? transferGroupId, Guid? categoryId = null, Guid? savingsGoalId = null)
    {
        // The key uses the hashed description, so any two descriptions that hash alike share a
        // counter. The same text on the same date with a different amount starts its own count at
        // 0.
        var normalized = TransactionDeduplicator.HashDescription(desc);
        var key = (date, amount, normalized);
        // The first sighting returns index 0 and stores 1; a third identical row gets index 2.
        var occIndex = _occ.TryGetValue(key, out var existingCount) ? existingCount : 0;
        _occ[key] = occIndex + 1;
        // Only rows added here use the counter. The two transactions built directly in
        // SeedProperty set OccurrenceIndex 0 themselves.
        db.Transactions.Add(new Transaction
        {
            HouseholdId = hh,
            AccountId = accountId,
            PostedDate = date,
            Amount = amount,
            Type = type,
            Description = desc,
            NormalizedDescriptionHash = normalized,
            OccurrenceIndex = occIndex,
            CategoryId = categoryId,
            TransferGroupId = transferGroupId,
            SavingsGoalId = savingsGoalId
        });
    }

    /// <summary>Two filed income-tax returns, one under the old regime and one
    /// under the new, each with its deduction lines. The household is
    /// fictitious.</summary>
    private void SeedFiledReturns(Guid hh, Guid self)
    {
        // Both returns are keyed off the financial year from FinancialYear.Of: the first on
        // StartYear - 1 under the old regime, the second on StartYear under the new, each filed in
        // July of its year.
        var currentFy = FinancialYear.Of(DateOnly.FromDateTime(DateTime.Today));
        db.TaxReturns.AddRange(
            Filed(currentFy.StartYear - 1, TaxRegime.Old, new DateOnly(currentFy.StartYear - 1, 7, 28),
                salary: 2_410_000, other: 85_000, ltcg: 60_000, deductions: 225_000,
                tax: 544_440, interest: 3_150, tds: 492_000, tcs: 0, advance: 20_000, selfAssessment: 35_590,
                lines: [("80C", 150_000), ("80CCD(1B)", 50_000), ("80D", 25_000)]),
            Filed(currentFy.StartYear, TaxRegime.New, new DateOnly(currentFy.StartYear, 7, 30),
                salary: 2_505_000, other: 92_000, ltcg: 110_000, deductions: 120_000,
                tax: 336_020, interest: 0, tds: 358_000, tcs: 4_500, advance: 0, selfAssessment: 0,
                lines: [("80CCD(2)", 120_000)]));

        // The return totals are derived from the figures passed in, so only the inputs need to be
        // kept consistent.
        TaxReturn Filed(int assessmentYear, TaxRegime regime, DateOnly filed,
            decimal salary, decimal other, decimal ltcg, decimal deductions, decimal tax, decimal interest,
            decimal tds, decimal tcs, decimal advance, decimal selfAssessment,
            (string Section, decimal Amount)[] lines)
        {
            // Income is salary plus other sources plus long-term gains. Deductions are passed in
            // as a total, and the shown lines match it: 150000 + 50000 + 25000 = 225000 for the
            // first return and 120000 for the second.
            var income = salary + other + ltcg;
            var paid = tds + tcs + advance + selfAssessment;
            // tax is the gross liability including cess. Dividing by 1.04 and rounding gives the
            // base, and the cess is the remainder. For the second return, 336020 / 1.04 ≈
            // 323096.15, so the base is 323096 and the cess 12924. Paid 358000 + 4500 = 362500
            // exceeds 336020, leaving RefundDue 26480 and BalancePayable 0. In the first return,
            // paid and tax plus interest both equal 547590, so both results are 0.
            var ret = new TaxReturn
            {
                HouseholdId = hh, MemberId = self, AssessmentYearStart = assessmentYear,
                FormType = ItrFormType.Itr2, Regime = regime, AssesseeName = "Arjun", Pan = "ABCPA1234Q",
                AckNumber = $"{assessmentYear}0731{assessmentYear % 100:00}4417", FiledOn = filed,
                SalaryIncome = salary, OtherSourcesIncome = other, LongTermCapitalGains = ltcg,
                GrossTotalIncome = income, TotalDeductions = deductions, TotalIncome = income - deductions,
                TaxOnTotalIncome = Math.Round(tax / 1.04m), HealthEduCess = tax - Math.Round(tax / 1.04m),
                GrossTaxLiability = tax, NetTaxLiability = tax, InterestAndFees = interest,
                TotalTaxAndInterest = tax + interest, Tds = tds, Tcs = tcs, AdvanceTax = advance,
                SelfAssessmentTax = selfAssessment, TotalTaxesPaid = paid,
                RefundDue = Math.Max(0m, paid - tax - interest), BalancePayable = Math.Max(0m, tax + interest - paid),
                SourceSha256 = $"demo-return-{assessmentYear}"
            };
            // Deduction lines go into the return's own collection and are added along with it
            // through the AddRange above.
            foreach (var (section, amount) in lines) ret.Deductions.Add(new TaxDeductionLine { Section = section, Amount = amount });
            return ret;
        }
    }

    // Provident fund: monthly employee and employer contributions for five
    // years, with interest credited every 31 March on the year's average balance.
    private void SeedProvidentFund(Guid hh, Guid epf)
    {
        // Annual rate applied once per year, at each March credit.
        const decimal AnnualRate = 0.0825m;

        var today = DateOnly.FromDateTime(DateTime.Today);
        // Contributions start on 1 April five calendar years back, so each March credit closes an
        // April-to-March year.
        var start = new DateOnly(today.Year - 5, 4, 1);
        var balance = 0m;
        var balanceAtYearStart = 0m;
        for (var month = start; month <= today; month = month.AddMonths(1))
        {
            var postedDate = new DateOnly(month.Year, month.Month, 5);
            // The current month is included only once its 5th has passed. break ends the loop
            // because every later month is later still.
            if (postedDate > today) break;
            AddTypedTx(hh, epf, postedDate, 12_000m, "Your contribution",
                TransactionType.Credit, null);
            AddTypedTx(hh, epf, postedDate, 12_000m, "Employer contribution",
                TransactionType.Credit, null);
            // The running balance is kept here in memory, not read back from the database.
            balance += 24_000m;

            if (month.Month == 3)
            {
                // Interest is paid on the midpoint of the year-start and year-end balances. First
                // year: twelve months of 24000 make 288000 from a start of 0, the average is
                // 144000, and 144000 × 0.0825 gives 11880. The next year then starts from 299880.
                var averageBalance = balanceAtYearStart + (balance - balanceAtYearStart) / 2;
                var interest = decimal.Round(averageBalance * AnnualRate, 0);
                AddTypedTx(hh, epf, new DateOnly(month.Year, 3, 31), interest, "Interest credited",
                    TransactionType.Interest, null);
                balance += interest;
                // The credited interest is part of the next year's starting balance, so later
                // credits compound on it.
                balanceAtYearStart = balance;
            }
        }
    }

    // Cash trend: a month-end savings snapshot for each of the last 12 months,
    // rising from ₹1.8L.
    private void SeedCashTrend(Guid hh, Guid icici)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Starting point before the first month's increment is added.
        var balance = 180000m;
        for (var back = 11; back >= 0; back--)
        {
            // Same twelve-month window as the activity year, oldest month first.
            var periodStart = new DateOnly(today.Year, today.Month, 1).AddMonths(-back);
            var eom = periodStart.AddMonths(1).AddDays(-1);
            // Next(-6000, 20000) returns -6000 to 19999, so each month adds 2000 to 27999 and the
            // series never falls.
            balance += 8000m + _rng.Next(-6000, 20000);
            // Month-end snapshot, except for the current month, which is dated today because its
            // end is still ahead.
            AddSnapshot(hh, icici, eom > today ? today : eom, decimal.Round(balance, 0));
        }
    }

    /// <summary>
    /// Snapshots for accounts carry AccountId; manual assets get theirs elsewhere with
    /// ManualAssetId instead.
    /// </summary>
    private void AddSnapshot(Guid hh, Guid accountId, DateOnly asOf, decimal value) =>
        db.ValuationSnapshots.Add(new ValuationSnapshot { HouseholdId = hh, AccountId = accountId, AsOfDate = asOf, Value = value, Source = ValuationSource.Manual });

    // Budgets: 14 recurring amounts from 11 months back, overrides for
    // electricity in May and festivals in October, and the planned salary.
    private void SeedBudgets(Guid hh, Dictionary<string, Guid> cat)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // First month of the same twelve-month window used by the activity and cash trend.
        var start = new DateOnly(today.Year, today.Month, 1).AddMonths(-11);
        (string Category, decimal Amount)[] monthly =
        [
            ("Rent", 25000), ("Electricity", 3500), ("Mobile", 700), ("Internet & TV", 1000),
            ("Maid", 4000), ("Cook", 6000), ("Supermarket & online", 9000), ("Food delivery", 3000),
            ("Restaurants", 4000), ("Shopping", 8000), ("Cab & auto", 1500), ("Fuel", 2500),
            ("Streaming", 800), ("Medicines", 1500)
        ];
        // One Standing row per category, each dated to the window's first month.
        foreach (var (category, amount) in monthly)
            AddBudget(hh, cat[category], start, BudgetAmountKind.Standing, amount);

        // Picks the most recent 1 May not after the current month: in March it gives last year's
        // May, and from May onward this year's.
        var electricityRevised = new DateOnly(today.Month >= 5 ? today.Year : today.Year - 1, 5, 1);
        AddBudget(hh, cat["Electricity"], electricityRevised, BudgetAmountKind.Exception, 6500);

        // Same rule for October: before October it gives last year's, otherwise this year's. The
        // category must exist in the map or the lookup throws.
        var festivalMonth = new DateOnly(today.Month >= 10 ? today.Year : today.Year - 1, 10, 1);
        AddBudget(hh, cat["Festivals & functions"], festivalMonth, BudgetAmountKind.Exception, 25000);

        // The planned income of 180000 matches the monthly salary credit seeded in the activity
        // year.
        db.IncomePlanAmounts.Add(new IncomePlanAmount { HouseholdId = hh, CategoryId = cat["Base Pay"], Month = start, Kind = BudgetAmountKind.Standing, Amount = 180000m });
    }

    private void AddBudget(Guid hh, Guid categoryId, DateOnly month, BudgetAmountKind kind, decimal amount) =>
        db.BudgetAmounts.Add(new BudgetAmount { HouseholdId = hh, CategoryId = categoryId, Month = month, Kind = kind, Amount = amount });

    // Four savings goals, their target dates counted in months from today.
    private Dictionary<string, SavingsGoal> SeedGoals(Guid hh)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        (string Name, decimal Saved, decimal Target, int Months, string Icon)[] seed =
        [
            ("Emergency Fund", 298000m, 500000m, 8, "shield"),
            ("Vacation — Japan", 250000m, 250000m, 0, "plane"),
            ("Education Fund", 350000m, 600000m, 18, "graduation-cap"),
            ("New Car", 180000m, 1200000m, 30, "car"),
        ];
        var map = new Dictionary<string, SavingsGoal>();
        foreach (var (name, saved, target, months, icon) in seed)
        {
            // Each target date is today plus the months given. The zero-month goal is due today
            // and already saved in full.
            var goal = new SavingsGoal { HouseholdId = hh, Name = name, SavedAmount = saved, TargetAmount = target, TargetDate = today.AddMonths(months), IconKey = icon };
            db.SavingsGoals.Add(goal);
            map[name] = goal;
        }

        return map;
    }

    private void SeedGoalContributions(Guid hh, Guid accountId, Dictionary<string, SavingsGoal> goals)
    {
        // Starting five months back, the six months i = 0 to 5 end with the current month; each
        // contribution posts on the 5th.
        var start = DateOnly.FromDateTime(DateTime.Today).AddMonths(-5);
        (string Goal, decimal Amount, string Desc)[] recurring =
        [
            ("Emergency Fund", 12000m, "Standing instruction — Emergency Fund"),
            ("Education Fund", 10000m, "Standing instruction — Education Fund"),
        ];

        foreach (var (goalName, amount, desc) in recurring)
        {
            // A goal name missing from the map is skipped rather than throwing.
            if (!goals.TryGetValue(goalName, out var goal)) continue;
            for (var i = 0; i < 6; i++)
            {
                var month = start.AddMonths(i);
                // Each contribution is an uncategorised Transfer with no transfer group, tied to
                // its goal through savingsGoalId. These rows are what the reuse check's
                // SavingsGoalId test finds.
                AddTypedTx(hh, accountId, new DateOnly(month.Year, month.Month, 5), -amount, desc,
                    TransactionType.Transfer, null, null, goal.Id);
            }
        }
    }

    // Investments: trades on the three broker accounts (one partial sale),
    // the employer grant, today's snapshots and a few transfers.
    private void SeedInvestments(Guid hh, Guid zerodha, Guid groww, Guid ibkr, Guid icici, Guid rsu)
    {
        // Securities carry no household id. AddSecurity returns an existing one by symbol, so
        // rebuilding the demo reuses them.
        var infy = AddSecurity("INFY.NS", "Infosys Ltd", sector: "Technology");
        var tcs = AddSecurity("TCS.NS", "Tata Consultancy Services", sector: "Technology");
        var hdfc = AddSecurity("HDFCBANK.NS", "HDFC Bank Ltd", sector: "Financial Services");
        AddTrade(hh, zerodha, infy.Id, new DateOnly(2025, 1, 10), TradeType.Buy, 50, 1400);
        AddTrade(hh, zerodha, tcs.Id, new DateOnly(2025, 6, 1), TradeType.Buy, 20, 3500);
        AddTrade(hh, zerodha, hdfc.Id, new DateOnly(2025, 9, 12), TradeType.Buy, 30, 1550);
        // Sells 20 of the 50 units bought earlier, the one partial sale, which leaves 30 held.
        AddTrade(hh, zerodha, infy.Id, new DateOnly(2026, 2, 15), TradeType.Sell, 20, 1600);

        var reliance = AddSecurity("RELIANCE.NS", "Reliance Industries", sector: "Energy");
        var itc = AddSecurity("ITC.NS", "ITC Ltd", sector: "Consumer Defensive");
        AddTrade(hh, groww, reliance.Id, new DateOnly(2025, 3, 20), TradeType.Buy, 15, 2400);
        AddTrade(hh, groww, itc.Id, new DateOnly(2025, 8, 5), TradeType.Buy, 100, 420);
        var nifty = AddSecurity("NIFTYBEES.NS", "Nippon India Nifty 50 BeES", kind: SecurityKind.Etf);
        AddTrade(hh, groww, nifty.Id, new DateOnly(2025, 5, 14), TradeType.Buy, 400, 255);

        var aapl = AddSecurity("AAPL", "Apple Inc", currency: "USD", sector: "Technology");
        var msft = AddSecurity("MSFT", "Microsoft Corp", currency: "USD", sector: "Technology");
        var sap = AddSecurity("SAP", "SAP SE", currency: "EUR", sector: "Technology");
        // Foreign trades give the price in their own currency with an FX rate to INR; domestic
        // trades leave FxRateToInr null.
        AddTrade(hh, ibkr, aapl.Id, new DateOnly(2025, 3, 4), TradeType.Buy, 10, 180m, "USD", fxToInr: 83m);
        AddTrade(hh, ibkr, msft.Id, new DateOnly(2025, 7, 22), TradeType.Buy, 5, 340m, "USD", fxToInr: 84m);
        AddTrade(hh, ibkr, sap.Id, new DateOnly(2025, 10, 10), TradeType.Buy, 8, 120m, "EUR", fxToInr: 90m);

        // The grant's vests trade the same security entity as the foreign broker's purchase.
        SeedGrant(hh, rsu, msft.Id);

        // Today's values are fixed figures, not computed from the trades or the grant.
        AddSnapshot(hh, rsu, DateOnly.FromDateTime(DateTime.Today), 2850000m);
        var today = DateOnly.FromDateTime(DateTime.Today);
        AddSnapshot(hh, zerodha, today, 240000m);
        AddSnapshot(hh, groww, today, 90000m);
        AddSnapshot(hh, ibkr, today, 420000m);

        // Two transfers move money into brokers and one moves money back to savings, each as a
        // linked pair of rows.
        AddTransfer(hh, icici, zerodha, today.AddMonths(-2), 60000m, "Zerodha");
        AddTransfer(hh, zerodha, icici, today.AddDays(-9), 10000m, "ICICI Savings");
        AddTransfer(hh, icici, ibkr, today.AddMonths(-1), 45000m, "Interactive Brokers");
    }

    // The grant: 240 units granted 27 months ago. Up to five vests older than
    // 20 days are recorded as vested, each with its sell-to-cover trade.
    private void SeedGrant(Guid hh, Guid rsu, Guid msftId)
    {
        var now = DateOnly.FromDateTime(DateTime.Today);
        // The grant date is the first of the month 27 months back; acceptance follows nine days
        // later.
        var grantDate = new DateOnly(now.Year, now.Month, 1).AddMonths(-27);

        var grant = new StockGrant
        {
            HouseholdId = hh, AccountId = rsu, Symbol = "MSFT", CompanyName = "Microsoft",
            GrantNumber = "RSU-2024-118", GrantDate = grantDate,
            AcceptedDate = grantDate.AddDays(9),
            TotalUnits = 240m, Currency = "USD"
        };
        db.StockGrants.Add(grant);

        var fmv = new[] { 310m, 335m, 372m, 405m, 420m };
        var vestIndex = 0;
        // VestingSchedule.Generate supplies the tranches. A vest row is added for every tranche,
        // and only those passing the check below are marked vested.
        foreach (var tranche in VestingSchedule.Generate(240m, grantDate, 48, 12, VestFrequency.Monthly))
        {
            var vest = new GrantVest { HouseholdId = hh, GrantId = grant.Id, VestDate = tranche.Date, Units = tranche.Units };
            // Two limits apply: the vest date must be more than 20 days before today, and at most
            // five vests qualify because fmv holds five prices. The price index and FX rate
            // advance only with each vested tranche.
            if (tranche.Date < now.AddDays(-20) && vestIndex < fmv.Length)
            {
                // Sell-to-cover: a third of the units is sold for tax; the FX
                // rate rises by 0.50 with each vest.
                var withheld = decimal.Floor(tranche.Units / 3m);
                // The lot name comes from StockPlanLots.SerialName, counting from 1 for the first
                // vested tranche.
                var lot = StockPlanLots.SerialName(vestIndex + 1);
                // Rates run 83, 83.5, 84, 84.5 and 85 for the five possible vests.
                var rate = 83m + vestIndex * 0.5m;
                var acquire = new SecurityTransaction
                {
                    HouseholdId = hh, AccountId = rsu, SecurityId = msftId, TradeDate = tranche.Date,
                    Type = TradeType.VestRsu, Quantity = tranche.Units, Price = fmv[vestIndex],
                    Currency = "USD", FxRateToInr = rate, LotId = lot, AcquiredDate = tranche.Date,
                    Notes = "Grant vest"
                };
                // The sale closes the lot just opened, through ClosesLotId with specific
                // identification, at the same price and rate as the vest.
                var sale = new SecurityTransaction
                {
                    HouseholdId = hh, AccountId = rsu, SecurityId = msftId, TradeDate = tranche.Date,
                    Type = TradeType.Sell, Quantity = withheld, Price = fmv[vestIndex], Currency = "USD",
                    FxRateToInr = rate, ClosesLotId = lot, Relief = LotRelief.SpecificId,
                    Notes = "Sold to cover tax"
                };
                db.SecurityTransactions.AddRange(acquire, sale);
                vest.Status = VestStatus.Vested;
                vest.FmvPerShare = fmv[vestIndex];
                vest.SharesWithheld = withheld;
                // The vest points at both trades by id; nothing on the trades points back at the
                // vest.
                vest.SecurityTransactionId = acquire.Id;
                vest.TaxSaleTransactionId = sale.Id;
                vestIndex++;
            }
            // Unvested tranches are saved with only date and units set, keeping whatever default
            // status GrantVest gives.
            db.GrantVests.Add(vest);
        }
    }

    // Other assets: manually valued, each with a cost and today's value. The
    // LIC endowment is returned so its policy can link to it.
    private ManualAsset SeedManualAssets(Guid hh)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Each call records the cost, an acquisition date two years back and a snapshot of today's
        // value.
        AddManualAsset(hh, "Digital Gold", AssetClass.DigitalGold, 120000m, 180000m, today);
        AddManualAsset(hh, "Parag Parikh Flexi Cap", AssetClass.MutualFund, 250000m, 330000m, today);
        AddManualAsset(hh, "Bharat Bond ETF 2030", AssetClass.MutualFund, 300000m, 315000m, today);
        AddManualAsset(hh, "Acme Robotics ESOP", AssetClass.EquityIndia, 76000m, 76000m, today);
        // The endowment is recorded at equal cost and value, and it is the asset returned for the
        // policy link.
        return AddManualAsset(hh, "LIC Jeevan Anand", AssetClass.Insurance, 980000m, 980000m, today);
    }

    /// <summary>Four policies — term life, family health, an LIC endowment and
    /// the car package — each with its next premium scheduled from the savings
    /// account.</summary>
    private async Task SeedInsuranceAsync(Guid hh, Guid bankId, Guid me, Guid priya, Guid licAssetId,
        Dictionary<string, Guid> categories, CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Maps insurer code to id. ToDictionaryAsync throws if two insurer rows share a code.
        var insurers = await db.Institutions
            .Where(i => i.Kind == InstitutionKind.Insurer)
            .ToDictionaryAsync(i => i.Code, i => i.Id, ct);
        // With no such category, insuranceCat stays Guid.Empty, which the scheduling code below
        // treats as absent.
        categories.TryGetValue("Insurance", out var insuranceCat);

        // A code with no insurer row gives a null institution through Ref, and the policy is still
        // added.
        AddInsurancePolicy(new InsurancePolicy
        {
            HouseholdId = hh, MemberId = me, InstitutionId = Ref("HDFC_LIFE"),
            Category = InsuranceCategory.Term, PlanName = "Click 2 Protect Super", PolicyNumber = "22334455",
            Uin = "101N145V01", SumAssured = 10_000_000m, Nominee = "Priya", PremiumAmount = 18_000.00m, PremiumFrequency = PremiumFrequency.Yearly,
            NextPremiumDueDate = today.AddDays(20), GracePeriodDays = 30,
            StartDate = today.AddYears(-4), PolicyTermYears = 40, PremiumPayingTermYears = 40,
            Status = PolicyStatus.Active, PayingAccountId = bankId
        });
        AddInsurancePolicy(new InsurancePolicy
        {
            HouseholdId = hh, MemberId = me, InstitutionId = Ref("NIVA_BUPA"),
            Category = InsuranceCategory.Health, PlanName = "ReAssure 2.0", PolicyNumber = "31122334",
            SumAssured = 1000000m, InsuredNames = ["Arjun", "Priya", "Aarav"],
            PremiumAmount = 24_000.00m, PremiumFrequency = PremiumFrequency.Yearly,
            NextPremiumDueDate = today.AddDays(45), GracePeriodDays = 30,
            StartDate = today.AddDays(45).AddYears(-1), PolicyTermYears = 1,
            EndDate = today.AddDays(45), // happens to coincide with next premium; for term/health, EndDate ≈ renewal
            Status = PolicyStatus.Active, PayingAccountId = bankId
        });
        AddInsurancePolicy(new InsurancePolicy
        {
            HouseholdId = hh, MemberId = priya, InstitutionId = Ref("LIC"),
            Category = InsuranceCategory.Endowment, PlanName = "Jeevan Anand",
            PolicyNumber = "98765432", SumAssured = 1000000m, Nominee = "Arjun",
            PremiumAmount = 48_000.00m, PremiumFrequency = PremiumFrequency.Yearly,
            NextPremiumDueDate = today.AddDays(70), GracePeriodDays = 30,
            StartDate = new DateOnly(2012, 3, 1), PolicyTermYears = 25, PremiumPayingTermYears = 20,
            MaturityDate = new DateOnly(2037, 3, 1),
            Status = PolicyStatus.Active, PayingAccountId = bankId,
            LinkedManualAssetId = licAssetId
        });
        AddInsurancePolicy(new InsurancePolicy
        {
            HouseholdId = hh, MemberId = me, InstitutionId = Ref("ICICI_LOMBARD"),
            Category = InsuranceCategory.Motor, PlanName = "Private Car Package",
            PolicyNumber = "3001/2024/5566", SumAssured = 650000m,
            PremiumAmount = 14_500.00m, PremiumFrequency = PremiumFrequency.Yearly,
            NextPremiumDueDate = today.AddDays(12), GracePeriodDays = 0,
            StartDate = today.AddDays(12).AddYears(-1), PolicyTermYears = 1, EndDate = today.AddDays(12),
            Status = PolicyStatus.Active, PayingAccountId = bankId
        });
        // Ends the statements; the two local functions below are only called from the policy
        // additions above.
        return;

        Guid? Ref(string code) => insurers.TryGetValue(code, out var id) ? id : null;

        void AddInsurancePolicy(InsurancePolicy p)
        {
            db.InsurancePolicies.Add(p);
            // Schedules the next premium only when a due date is set and the amount is positive;
            // all four policies here qualify.
            if (p.NextPremiumDueDate is { } next && p.PremiumAmount > 0)
            {
                // The premium is scheduled as an outflow from the paying bank account and linked
                // back to the policy. Any premium frequency outside the four mapped ones becomes a
                // one-off schedule.
                db.ScheduledTransactions.Add(new ScheduledTransaction
                {
                    HouseholdId = hh,
                    AccountId = bankId,
                    CategoryId = categories.TryGetValue(PremiumSchedule.BudgetCategory(p.Category), out var premiumCategory)
                        ? premiumCategory : insuranceCat != Guid.Empty ? insuranceCat : (Guid?)null,
                    DueDate = next,
                    Amount = -p.PremiumAmount,
                    Description = $"{p.PlanName} premium",
                    Frequency = p.PremiumFrequency switch
                    {
                        PremiumFrequency.HalfYearly => ScheduleFrequency.HalfYearly,
                        PremiumFrequency.Quarterly => ScheduleFrequency.Quarterly,
                        PremiumFrequency.Monthly => ScheduleFrequency.Monthly,
                        PremiumFrequency.Yearly => ScheduleFrequency.Yearly,
                        _ => ScheduleFrequency.OneOff
                    },
                    Status = ScheduledTransactionStatus.Pending,
                    InsurancePolicyId = p.Id
                });
            }
        }
    }

    /// <summary>The real-estate demo: a flat under construction with a
    /// ten-milestone construction-linked plan. The first two demands are paid —
    /// one from savings, one by a loan tranche — and the next two are due. A
    /// home loan with three lender offers and its terms, the purchase cost
    /// lines and a monthly maintenance advance complete it. The project is
    /// fictitious.</summary>
    private void SeedProperty(Guid hh, Guid bankId, Guid me, Guid priya, Dictionary<string, Guid> cat)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Booking is five months ago; the milestones, demands and loan start are all measured from
        // it.
        var booking = today.AddMonths(-5);

        // Cost starts at 0 and is raised below as demands are paid.
        var asset = new ManualAsset
        {
            HouseholdId = hh, Name = "Skyline Heights 12B", AssetClass = AssetClass.RealEstate,
            AcquisitionDate = booking, AcquisitionCost = 0m, IconKey = "home"
        };
        db.ManualAssets.Add(asset);

        // Agreement value 8000000 with a 20 percent own contribution. The ownership JSON gives 60
        // percent to the first member and 40 to the spouse; the raw interpolated string inserts
        // each id inside double braces.
        var property = new Property
        {
            HouseholdId = hh, ManualAssetId = asset.Id, Name = "Skyline Heights 12B", Type = PropertyType.Apartment,
            Status = PropertyStatus.UnderConstruction, AgreementValue = 8_000_000m,
            Builder = "Prestige", ProjectName = "Skyline Heights", UnitNumber = "Tower B, 12B",
            City = "Bengaluru", State = "Karnataka", ReraNumber = "PRM/KA/RERA/1251/446/PR/010426/007291",
            CarpetAreaSqFt = 1180, BuiltUpAreaSqFt = 1520, BookingDate = booking,
            AgreementDate = booking.AddDays(25), ExpectedPossessionDate = today.AddMonths(22),
            RequiredOwnContributionPercent = 20m,
            OwnershipSharesJson = $$"""[{"memberId":"{{me}}","percent":60},{"memberId":"{{priya}}","percent":40}]""",
        };
        db.Properties.Add(property);

        var plan = new PaymentPlan
        {
            HouseholdId = hh, PropertyId = property.Id, Name = "Construction-linked plan", Kind = PaymentPlanKind.ConstructionLinked,
            GstPercent = 5m, Source = "Manual"
        };
        db.PaymentPlans.Add(plan);
        var names = new[] { "Booking", "Agreement", "Plinth", "3rd slab", "6th slab", "9th slab",
            "Top slab", "Brickwork and plaster", "Flooring and finishing", "Possession" };
        var milestones = new List<PlanMilestone>();
        for (var i = 0; i < names.Length; i++)
        {
            // Ten milestones at 10 percent each make 100 percent, and GST applies to all but the
            // last. Milestone i is expected i × 2 months after booking. The first two are Paid,
            // the next two Demanded, the rest Expected. Only the first four get an ActualDate,
            // with 20 days added for the demanded ones; i = 3, for example, gives booking plus six
            // months plus 20 days.
            var milestone = new PlanMilestone
            {
                HouseholdId = hh, PlanId = plan.Id, Order = i + 1, Name = names[i],
                Percent = 10m, GstApplicable = i < 9, ExpectedDate = booking.AddMonths(i * 2),
                Status = i < 2 ? MilestoneStatus.Paid : i < 4 ? MilestoneStatus.Demanded : MilestoneStatus.Expected,
                ActualDate = i < 4 ? booking.AddMonths(i * 2).AddDays(i >= 2 ? 20 : 0) : null
            };
            milestones.Add(milestone);
            db.PlanMilestones.Add(milestone);
        }

        // Checks entities already added in this unit of work before querying the database. If
        // neither has the code, the loan account, loan and offer get a null institution.
        var lender = db.Institutions.Local.FirstOrDefault(i => i.Code == "HDFC")
            ?? db.Institutions.FirstOrDefault(i => i.Code == "HDFC");

        var loan = new Account { HouseholdId = hh, Name = "HDFC home loan", Type = AccountType.Loan, AssetClass = AssetClass.Cash, MaskedNumber = "XXXXXX7781", InstitutionId = lender?.Id, IconKey = "landmark", InterestRateApr = 8.5m };
        db.Accounts.Add(loan);

        // The sanction of 6400000 is 80 percent of the 8000000 agreement value, matching the 20
        // percent own contribution set on the property.
        var loanRule = new Loan
        {
            HouseholdId = hh, AccountId = loan.Id, PropertyId = property.Id, InstitutionId = lender?.Id,
            PayingAccountId = bankId, Name = "HDFC home loan", Kind = LoanKind.Home,
            MaskedAccountNumber = "XXXXXX7781", Status = LoanStatus.PartiallyDisbursed,
            SanctionedAmount = 6_400_000m, TenureMonths = 240, AnnualRatePercent = 8.5m,
            RateType = RateType.Floating, StartDate = booking.AddDays(40), PaymentDay = 5,
            Disbursement = DisbursementPolicy.Staged, Repayment = RepaymentPolicy.FullEmi,
            InterestMethod = InterestMethod.DailyReducing,
            BorrowerSharesJson = $$"""[{"memberId":"{{me}}","percent":60},{"memberId":"{{priya}}","percent":40}]""",
        };
        db.Loans.Add(loanRule);

        // Three lender offers; the HDFC one is the offer the loan was converted from.
        var offer = CreateLoanOffer("HDFC 8.5%", lender,
            8.5m, 11800m, 0m, 0m, false, 0m, "Repo rate", 2m);
        // The offer and the loan point at each other, the offer through ConvertedLoanId and the
        // loan through OfferId.
        offer.ConvertedLoanId = loanRule.Id;
        loanRule.OfferId = offer.Id;
        db.LoanOffers.Add(offer);
        // These two lenders are resolved by display name and may be added as new institutions.
        db.LoanOffers.Add(CreateLoanOffer("SBI 8.35%", FindOrAddLender("SBI"),
            8.35m, 0m, 0m, 145000m, true, 0m, "EBLR", 1.85m));
        db.LoanOffers.Add(CreateLoanOffer("ICICI 8.6%", FindOrAddLender("ICICI Bank"),
            8.6m, 32000m, 6000m, 0m, false, 0m, "Repo rate", 2.1m));
        // The terms repeat the converted offer's benchmark and spread.
        db.LoanTerms.Add(new LoanTerms { HouseholdId = hh, LoanId = loanRule.Id,
            Benchmark = "Repo rate", SpreadPercent = 2m, ResetFrequencyMonths = 3,
            PrepaymentChargePercent = 0m, ForeclosureChargePercent = 0m,
            MinimumPartPrepayment = 25_000m,
            PreEmiTerms = "Interest on the amount released, debited on the 5th, until the final disbursement." });

        // Demands for the first four milestones: the first two are paid, the
        // next two are due.
        var totalFunded = 0m;
        var loanBalance = 0m;
        for (var i = 0; i < 4; i++)
        {
            var milestone = milestones[i];
            var demandDate = milestone.ActualDate!.Value;
            // The base of 800000 is the 10 percent milestone share of 8000000, and the GST of
            // 40000 is 5 percent of it, matching the plan's GstPercent. Funding amounts use
            // demand.Total. References number upward from 117.
            var demand = new BuilderDemand
            {
                HouseholdId = hh, PropertyId = property.Id, MilestoneId = milestone.Id,
                DemandDate = demandDate, DueDate = demandDate.AddDays(15),
                BaseAmount = 800_000m, GstAmount = 40_000m,
                Status = i < 2 ? DemandStatus.Paid : DemandStatus.Open, Reference = $"PSH/DL/{117 + i}"
            };
            db.BuilderDemands.Add(demand);

            if (i < 2)
            {
                // Each paid demand is settled seven days after it was raised.
                var methodDate = demandDate.AddDays(7);
                var note = $"Skyline Heights 12B · {names[i]} demand";
                FundingLine line;
                if (i == 0)
                {
                    // Own contribution: a bank outflow linked to the funding line.
                    line = new FundingLine
                    {
                        HouseholdId = hh, PropertyId = property.Id, DemandId = demand.Id,
                        Date = methodDate, Amount = demand.Total, Source = FundingSource.BankAccount, AccountId = bankId
                    };
                    // Built directly rather than through AddTypedTx, so it sets OccurrenceIndex 0
                    // without touching the shared counter.
                    var bankTx = new Transaction
                    {
                        HouseholdId = hh, AccountId = bankId, PostedDate = methodDate,
                        Amount = -demand.Total, Type = TransactionType.Transfer, Description = note,
                        NormalizedDescriptionHash = TransactionDeduplicator.HashDescription(note), OccurrenceIndex = 0
                    };
                    db.Transactions.Add(bankTx);
                    line.TransactionId = bankTx.Id;
                }
                else
                {
                    // Loan tranche: a disbursement event, and the loan balance grows.
                    var evt = new LoanEventRow
                    {
                        HouseholdId = hh, LoanId = loanRule.Id, Kind = LoanEventKind.Disbursement,
                        Date = methodDate, Status = LoanEventStatus.Actual, Amount = demand.Total,
                        DemandId = demand.Id, Note = "first tranche"
                    };
                    db.LoanEvents.Add(evt);

                    // The loan account's transaction is linked to the event.
                    var loanNote = $"HDFC Bank disbursement — {names[i]} demand";
                    db.Transactions.Add(new Transaction
                    {
                        HouseholdId = hh, AccountId = loan.Id, PostedDate = methodDate,
                        Amount = -demand.Total, Type = TransactionType.Transfer, Description = loanNote,
                        NormalizedDescriptionHash = TransactionDeduplicator.HashDescription(loanNote),
                        OccurrenceIndex = 0, LoanEventId = evt.Id
                    });

                    // The loan balance is tracked as a negative number, so after the one
                    // disbursement the snapshot holds minus demand.Total.
                    loanBalance -= demand.Total;
                    db.ValuationSnapshots.Add(new ValuationSnapshot
                    {
                        HouseholdId = hh, AccountId = loan.Id, AsOfDate = methodDate,
                        Value = loanBalance, Source = ValuationSource.Manual
                    });

                    line = new FundingLine
                    {
                        HouseholdId = hh, PropertyId = property.Id, DemandId = demand.Id,
                        Date = methodDate, Amount = demand.Total, Source = FundingSource.LoanDisbursement, LoanEventId = evt.Id
                    };
                }

                // Each paid demand becomes a Buy on the property asset, and the funding line and
                // the movement point at each other by id.
                var assetMovement = new ManualAssetTransaction
                {
                    HouseholdId = hh, ManualAssetId = asset.Id, Date = methodDate,
                    Flow = AssetFlow.Buy, Amount = demand.Total, Note = $"{names[i]} demand",
                    FundingLineId = line.Id
                };
                db.ManualAssetTransactions.Add(assetMovement);
                line.ManualAssetTransactionId = assetMovement.Id;
                db.FundingLines.Add(line);

                // The property's acquisition cost is the sum of the paid funding lines.
                totalFunded += demand.Total;
                // Each snapshot value equals the running cost, so after the second payment it
                // shows both demands' totals together.
                asset.AcquisitionCost = totalFunded;
                db.ValuationSnapshots.Add(new ValuationSnapshot
                {
                    HouseholdId = hh, ManualAssetId = asset.Id, AsOfDate = methodDate,
                    Value = totalFunded, Source = ValuationSource.Manual
                });
            }
        }

        // Purchase cost lines...
        db.PropertyCostLines.Add(new PropertyCostLine { HouseholdId = hh, PropertyId = property.Id,
            Kind = CostLineKind.StampDuty, Description = "Stamp duty at 5.6%", Amount = 448_000m,
            DueDate = today.AddMonths(20), Status = CostLineStatus.Due });
        // Registration at 1 percent of 8000000 is 80000; the stamp duty line above is 5.6 percent,
        // or 448000.
        db.PropertyCostLines.Add(new PropertyCostLine { HouseholdId = hh, PropertyId = property.Id,
            Kind = CostLineKind.RegistrationFee, Description = "Registration at 1%", Amount = 80_000m,
            DueDate = today.AddMonths(20), Status = CostLineStatus.Due });
        db.PropertyCostLines.Add(new PropertyCostLine { HouseholdId = hh, PropertyId = property.Id,
            Kind = CostLineKind.Parking, Description = "Covered car park", Amount = 450_000m,
            DueDate = today.AddMonths(6), Status = CostLineStatus.Due });
        // ...and a monthly maintenance advance.
        db.ScheduledTransactions.Add(new ScheduledTransaction
        {
            HouseholdId = hh, AccountId = bankId,
            CategoryId = cat.TryGetValue("Bills & Utilities", out var billsCategory) ? billsCategory : null,
            DueDate = today.AddDays(40), Amount = -12500m,
            Description = "Skyline Heights 12B · Maintenance advance",
            Frequency = ScheduleFrequency.Monthly, Status = ScheduledTransactionStatus.Pending,
            PropertyId = property.Id
        });

        // A lender known only by name is looked up, or added as a bank with a
        // generated code.
        Institution FindOrAddLender(string name)
        {
            // Looks up by display name, first among entities added in this unit of work and then
            // in the database.
            var existing = db.Institutions.Local.FirstOrDefault(i => i.DisplayName == name)
                ?? db.Institutions.FirstOrDefault(i => i.DisplayName == name);
            if (existing is not null) return existing;
            // The code is the name upper-cased with spaces as underscores plus _LENDER; "North
            // Bank", for example, becomes NORTH_BANK_LENDER.
            var placeholder = new Institution { Code = $"{name.ToUpperInvariant().Replace(' ', '_')}_LENDER", DisplayName = name, Kind = InstitutionKind.Bank };
            db.Institutions.Add(placeholder);
            return placeholder;
        }

        // Every offer is a 6400000 floating-rate home loan over 240 months; prepay sets both the
        // prepayment and the foreclosure charge.
        LoanOffer CreateLoanOffer(string name, Institution? by, decimal rate,
            decimal fee, decimal other, decimal premium, bool financed, decimal prepay, string? benchmark, decimal spread) =>
            new LoanOffer
            {
                HouseholdId = hh, PropertyId = property.Id, InstitutionId = by?.Id, Name = name,
                Kind = LoanKind.Home, Amount = 6_400_000m, AnnualRatePercent = rate,
                RateType = RateType.Floating, Benchmark = benchmark, SpreadPercent = spread,
                TenureMonths = 240, Repayment = RepaymentPolicy.FullEmi,
                InterestMethod = InterestMethod.DailyReducing, ProcessingFee = fee,
                OtherFees = other, InsurancePremium = premium, InsuranceFinanced = financed,
                PrepaymentChargePercent = prepay, ForeclosureChargePercent = prepay
            };
    }

    private ManualAsset AddManualAsset(Guid hh, string name, AssetClass ac, decimal cost, decimal current, DateOnly asOf)
    {
        // The acquisition date is two years before asOf; today's value goes only into the
        // snapshot, not onto the asset.
        var asset = new ManualAsset { HouseholdId = hh, Name = name, AssetClass = ac, AcquisitionCost = cost, AcquisitionDate = asOf.AddYears(-2) };
        db.ManualAssets.Add(asset);
        db.ValuationSnapshots.Add(new ValuationSnapshot { HouseholdId = hh, ManualAssetId = asset.Id, AsOfDate = asOf, Value = current, Source = ValuationSource.Manual });
        return asset;
    }

    private Security AddSecurity(string symbol, string name, string currency = "INR", string? sector = null, SecurityKind kind = SecurityKind.Equity)
    {
        // When a security with the symbol already exists, it is returned as-is and the name,
        // currency, sector and kind passed in are ignored.
        var existing = db.Securities.Local.FirstOrDefault(s => s.Symbol == symbol)
            ?? db.Securities.FirstOrDefault(s => s.Symbol == symbol);
        if (existing is not null) return existing;
        var security = new Security { Symbol = symbol, Name = name, Kind = kind, Currency = currency, Sector = sector };
        db.Securities.Add(security);
        return security;
    }

    /// <summary>
    /// FxRateToInr stays null unless given, as for the domestic trades.
    /// </summary>
    private void AddTrade(Guid hh, Guid accountId, Guid securityId, DateOnly date, TradeType type, decimal qty, decimal price, string currency = "INR", decimal? fxToInr = null) =>
        db.SecurityTransactions.Add(new SecurityTransaction { HouseholdId = hh, AccountId = accountId, SecurityId = securityId, TradeDate = date, Type = type, Quantity = qty, Price = price, Currency = currency, FxRateToInr = fxToInr });

    /// <summary>
    /// Min and Max bound the random amount for one spend; PerMonth is how many such spends each
    /// month gets.
    /// </summary>
    private sealed record Spend(string Category, string Desc, decimal Min, decimal Max, int PerMonth);
}
