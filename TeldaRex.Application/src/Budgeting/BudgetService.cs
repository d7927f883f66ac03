using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Loans;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Budgeting;

/// <summary>
/// The loan service is optional. Without it the expense plan gets no EMI schedule cells, but
/// premiums and planned amounts still apply.
/// </summary>
public sealed class BudgetService(ITeldaRexDbContext db, ILoanService? loans = null) : IBudgetService
{
    /// <summary>
    /// Expense categories left off the budget lines and the plan year. Spend in them still
    /// counts toward the overall total.
    /// </summary>
    private static readonly string[] Hidden = ["Loan interest", "Loan EMI"];

    /// <summary>
    /// One summary for the window that holds the anchor. Limits are the planned cells summed over
    /// the window's months. Spend is outflows inside the window's dates.
    /// </summary>
    public async Task<BudgetSummary> GetAsync(
        Guid householdId, BudgetPeriod period, DateOnly? anchor = null,
        CancellationToken ct = default, BudgetYearStart yearStart = BudgetYearStart.January)
    {
        // Move any legacy budget rows into the monthly plan first.
        await MigrateLegacyAsync(householdId, ct);

        var (from, to) = Window(period, anchor, yearStart);
        // These are the first-of-month dates from the window's start through its end. The plan is
        // resolved against exactly these cells.
        var months = MonthsIn(from, to);

        var cats = await CategoriesAsync(householdId, ct);
        var plan = await PlanAsync(householdId, cats, months, ct);
        var spending = await SpendAsync(householdId, from, to, ct);
        // Uncategorised spend is keyed by Guid.Empty in the spend map. It is split out here so it
        // never matches a category line.
        var spentByCategory = spending.Where(s => s.Key != Guid.Empty)
            .ToDictionary(s => s.Key, s => s.Value);
        var uncategorised = spending.GetValueOrDefault(Guid.Empty);

        // A spent category with no plan at all still gets a line, or its spending has
        // nowhere to live on the screen.
        var groups = cats.Values.Where(c => c.ParentId != null)
            .GroupBy(c => c.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        var lines = new List<BudgetLine>();
        var (needLimit, needSpent, wantLimit, wantSpent) = (0m, 0m, 0m, 0m);

        // Non-expense categories only get a line when money was spent under them. An income
        // category with outflows still shows.
        foreach (var c in cats.Values.Where(c => c.Kind == CategoryKind.Expense
            || spentByCategory.ContainsKey(c.Id)))
        {
            // Hidden names are skipped only for expense categories. Their plan and spend still
            // count in the overall totals below.
            if (c.Kind == CategoryKind.Expense && Hidden.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
                continue;

            // This is the category's own planned total across every month of the window, with no
            // children included.
            var own = plan.TryGetValue(c.Id, out var ownCells) ? ownCells.Sum(x => x.Amount) : 0m;
            var spent = spentByCategory.GetValueOrDefault(c.Id);
            var children = groups.GetValueOrDefault(c.Id) ?? [];
            var need = Effective(c, cats);
            // The displayed limit and spent roll up the direct children. OwnLimit and OwnSpent
            // keep the category's own figures for the Need/Want sums.
            lines.Add(new BudgetLine(
                c.Id, c.Name, c.IconKey ?? (c.ParentId != null && cats.TryGetValue(c.ParentId.Value, out var p) ? p.IconKey : null),
                own + children.Sum(k => plan.TryGetValue(k.Id, out var kc) ? kc.Sum(x => x.Amount) : 0m),
                spent + children.Sum(k => spentByCategory.GetValueOrDefault(k.Id)))
            {
                ParentId = c.ParentId,
                Necessity = need,
                HasChildren = children.Count > 0,
                OwnLimit = own,
                OwnSpent = spent,
                FromSchedule = ownCells?.Any(x => BudgetCellSources.IsPlannedFor(x.Source)) ?? false,
            });

            // Only expense lines feed the Need/Want gauges, each by its own limit and spend.
            if (c.Kind == CategoryKind.Expense)
            {
                // Own figures only. Adding the rolled-up values would count a child once under
                // itself and again under its parent. A category whose effective necessity is null
                // feeds neither gauge.
                if (need == CategoryNecessity.Need) { needLimit += own; needSpent += spent; }
                else if (need == CategoryNecessity.Want) { wantLimit += own; wantSpent += spent; }
            }
        }

        // An uncategorised line appears only when there was uncategorised spend. It has no id and
        // no limit, so it sorts after limited lines and gets no children.
        if (uncategorised > 0)
            lines.Add(new BudgetLine(null, "Uncategorized", null, 0m, uncategorised)
            {
                OwnSpent = uncategorised,
            });

        // This is every resolved plan cell, hidden categories included, so it can exceed the sum
        // of the visible lines.
        var overallLimit = plan.Values.Sum(cs => cs.Sum(x => x.Amount));
        var overallSpent = spending.Values.Sum();
        // The trend's pace line is scaled from the same overall limit.
        var trend = await TrendAsync(householdId, from, to, overallLimit, ct);

        return new BudgetSummary(period, from, to, overallLimit, overallSpent, Order(lines), trend)
        {
            Needs = new NecessityTotals(needLimit, needSpent),
            Wants = new NecessityTotals(wantLimit, wantSpent),
        };
    }

    /// <summary>
    /// Flat, with each parent already followed by its children: the screen renders these
    /// rows top to bottom. Lines with a limit come first, then by spend, then by name;
    /// children are sorted the same way under their parent.
    /// </summary>
    private static IReadOnlyList<BudgetLine> Order(List<BudgetLine> lines)
    {
        // A child whose parent has no line would never be reached from a root walk - it
        // would vanish from the read entirely. Treating it as a root too keeps it.
        var ids = lines.Where(l => l.CategoryId != null).Select(l => l.CategoryId!.Value).ToHashSet();
        // Lines with a limit go first, then the larger spend, then by name. This applies both to
        // roots and to children under a parent.
        IEnumerable<BudgetLine> roots(IEnumerable<BudgetLine> ls) => ls
            .OrderByDescending(l => l.HasLimit)
            .ThenByDescending(l => l.Spent)
            .ThenBy(l => l.Name);

        var ordered = new List<BudgetLine>(lines.Count);
        // A root is a line with no parent, or a line whose parent has no line of its own.
        foreach (var parent in roots(lines.Where(l => l.ParentId == null || !ids.Contains(l.ParentId.Value))))
        {
            ordered.Add(parent);
            // Only direct children are appended, so the listing goes one level deep under each
            // root.
            if (parent.CategoryId is { } id)
                ordered.AddRange(roots(lines.Where(l => l.ParentId == id)));
        }
        return ordered;
    }

    /// <summary>
    /// The <paramref name="count"/> periods before the one containing <paramref name="anchor"/>,
    /// newest first. Each one is read from the plan entries in effect in its own months.
    /// One read at a time: the reads here share one scoped <see cref="DbContext"/>, and a
    /// query must not run while another read on that context is still in progress.
    /// </summary>
    public async Task<IReadOnlyList<BudgetPeriodResult>> GetPreviousPeriodsAsync(
        Guid householdId, BudgetPeriod period, DateOnly? anchor = null, int count = 6,
        CancellationToken ct = default, BudgetYearStart yearStart = BudgetYearStart.January)
    {
        // A non-positive count returns nothing and does no migration.
        if (count <= 0) return [];
        await MigrateLegacyAsync(householdId, ct);

        var start = Window(period, anchor, yearStart).From;
        var windows = new List<(DateOnly From, DateOnly To)>(count);
        for (var i = 1; i <= count; i++)
        {
            // Steps back from the current window's first day. For a month with i = 2 and a start
            // of 1 Mar, this gives 1 Jan, and Window widens that to all of January.
            var back = period == BudgetPeriod.Yearly ? start.AddYears(-i) : start.AddMonths(-i);
            windows.Add(Window(period, back, yearStart));
        }

        // Windows are built newest first, so the last one holds the oldest start and the first
        // holds the newest end.
        var oldest = windows[^1].From;
        var newest = windows[0].To;

        var cats = await CategoriesAsync(householdId, ct);
        // The plan is resolved once for the whole span. Each window then sums only the cells whose
        // month falls inside it.
        var plan = await PlanAsync(householdId, cats, MonthsIn(oldest, newest), ct);

        // ONE read of the whole span, grouped per window below: `count` separate reads each
        // send their parameters again, and that cost scales with the history.
        var dated = await SpendQuery(householdId, oldest, newest)
            .Select(t => new { t.PostedDate, t.Amount })
            .ToListAsync(ct);

        return windows
            .Select(w => new BudgetPeriodResult(
                w.From, w.To,
                plan.Values.Sum(cs => cs.Where(c => c.Month >= w.From && c.Month <= w.To).Sum(c => c.Amount)),
                -dated.Where(t => t.PostedDate >= w.From && t.PostedDate <= w.To).Sum(t => t.Amount)))
            .ToList();
    }

    /// <inheritdoc/>
    public async Task<BudgetPlanYear> GetYearAsync(
        Guid householdId, DateOnly anchor, BudgetYearStart yearStart, CancellationToken ct = default)
    {
        await MigrateLegacyAsync(householdId, ct);
        // These are the months of the plan year that holds the anchor, starting at the configured
        // first month.
        var months = BudgetResolver.YearOf(anchor, yearStart);

        var cats = await CategoriesAsync(householdId, ct);
        var plan = await PlanAsync(householdId, cats, months, ct);
        // The income plan is read without loan or premium schedules. Those only feed the expense
        // plan.
        var incomePlan = await PlanAsync(
            db.IncomePlanAmounts, householdId, cats, months, ct);
        var expense = cats.Values.Where(c => c.Kind == CategoryKind.Expense
            && !Hidden.Contains(c.Name, StringComparer.OrdinalIgnoreCase)).ToList();

        var tree = Rows(expense, plan, false);
        var income = Rows(cats.Values.Where(c => c.Kind == CategoryKind.Income).ToList(), incomePlan, true);
        var columns = Totals(tree);
        // This gives one entry per month index, matching the order of months and of each row's
        // cells.
        var necessities = months.Select((_, i) => Necessity(i, CategoryNecessity.Need)).ToList();
        var wants = months.Select((_, i) => Necessity(i, CategoryNecessity.Want)).ToList();

        return new BudgetPlanYear(yearStart, months, tree, columns, necessities, wants)
        {
            IncomeRows = income,
            IncomeTotals = Totals(income),
        };

        // Per month, the sum of the top-level rows' totals.
        IReadOnlyList<decimal> Totals(List<BudgetPlanRow> rows) =>
            months.Select((_, i) => rows.Where(r => r.ParentId == null).Sum(r => r.Totals[i])).ToList();

        // One month of the screen's Need/Want cards: the planned amounts of the expense
        // categories whose effective necessity is n, each counted by its own figure.
        decimal Necessity(int i, CategoryNecessity n) =>
            expense.Where(c => Effective(c, cats) == n).Sum(c => Cells(plan, c)[i].Amount);

        // A category's months, zero where nothing is planned - a screen shows every row.
        IReadOnlyList<BudgetCell> Cells(Dictionary<Guid, IReadOnlyList<BudgetCell>> from, Cat c) =>
            from.TryGetValue(c.Id, out var cs) ? cs : [.. months.Select(m => new BudgetCell(m, 0m, BudgetCellSource.None, 0m))];

        // The tree a plan screen renders: every root with its own plan, then its children. A
        // parent's total is its own amount plus its subcategories', the same sum the monthly
        // table uses.
        List<BudgetPlanRow> Rows(
            List<Cat> of, Dictionary<Guid, IReadOnlyList<BudgetCell>> from, bool isIncome = false)
        {
            // A child whose parent is not among the household's categories is shown as a root,
            // or it would be reachable neither as a root nor through a group.
            var kids = of.Where(c => c.ParentId != null)
                .GroupBy(c => c.ParentId!.Value).ToDictionary(g => g.Key, g => g.OrderBy(c => c.Name).ToList());
            var rows = new List<BudgetPlanRow>();
            // Orphans are judged against all of the household's categories, not just this list. A
            // child of a category outside the list is therefore not promoted.
            foreach (var c in of.Where(x => x.ParentId == null
                || !cats.ContainsKey(x.ParentId.Value)).OrderBy(c => c.Name))
            {
                var own = Cells(from, c);
                var children = kids.GetValueOrDefault(c.Id) ?? [];
                // A root's monthly total is its own cell plus each child's cell. With an own
                // amount of 200 and children of 50 and 30, the total is 280.
                var totals = months.Select((_, i) => own[i].Amount + children.Sum(k => Cells(from, k)[i].Amount)).ToList();
                rows.Add(new BudgetPlanRow(c.Id, null, c.Name, c.IconKey, Effective(c, cats), children.Count > 0, own, totals) { IsIncome = isIncome });
                foreach (var k in children)
                {
                    var cells = Cells(from, k);
                    rows.Add(new BudgetPlanRow(k.Id, c.Id, k.Name, k.IconKey ?? c.IconKey, Effective(k, cats),
                        false, cells, cells.Select(x => x.Amount).ToList()) { IsIncome = isIncome });
                }
            }
            return rows;
        }
    }

    public async Task SetAmountAsync(Guid householdId, Guid categoryId, DateOnly month, decimal amount,
        BudgetChangeScope scope, bool replaceLaterExceptions = false, CancellationToken ct = default)
    {
        // Zero is allowed. It is how a month or a standing is set to nothing.
        if (amount < 0) throw new InvalidOperationException("A budget cannot be negative.");

        // Income has its own table, resolved from the category's kind rather than inferred from
        // what the table holds - a category can have an income plan and no expense plan at all.
        var kind = await db.Categories.Where(c => c.Id == categoryId && c.HouseholdId == householdId)
            .Select(c => (CategoryKind?)c.Kind).FirstOrDefaultAsync(ct);
        // The category must belong to the household. A foreign or unknown id is rejected before
        // anything is written.
        if (kind == null) throw new InvalidOperationException("Category not found.");

        if (kind == CategoryKind.Income)
            await SetAsync(db.IncomePlanAmounts, householdId, categoryId, month, amount, scope, replaceLaterExceptions, ct);
        else
            await SetAsync(db.BudgetAmounts, householdId, categoryId, month, amount, scope, replaceLaterExceptions, ct);
        // One save covers every removal and addition that SetAsync queued.
        await db.SaveChangesAsync(ct);
    }

    private Task<bool> IsIncomeAsync(Guid householdId, Guid categoryId, CancellationToken ct) =>
        db.Categories.AnyAsync(c => c.Id == categoryId && c.HouseholdId == householdId
            && c.Kind == CategoryKind.Income, ct);

    /// <summary>
    /// This month: an exception at the month, or none when the amount equals the standing in
    /// effect there. From here on: a standing at the month replaces the later standings; later
    /// exceptions are removed only when <paramref name="replaceLaterExceptions"/> is set.
    /// </summary>
    private static async Task SetAsync<T>(
        DbSet<T> set, Guid householdId, Guid categoryId, DateOnly month, decimal amount,
        BudgetChangeScope scope, bool replaceLaterExceptions, CancellationToken ct)
        where T : class, IDatedPlanAmount, new()
    {
        // This is normalised to the first of the month, because stored rows are matched on Month
        // by equality.
        month = BudgetResolver.MonthOf(month);
        // All rows for the category are loaded, because both branches need the standing in effect
        // and the later rows.
        var rows = await set
            .Where(b => b.HouseholdId == householdId && b.CategoryId == categoryId)
            .ToListAsync(ct);
        var thisMonthException = rows.FirstOrDefault(r => r.Month == month && r.Kind == BudgetAmountKind.Exception);

        if (scope == BudgetChangeScope.ThisMonth)
        {
            // Same level: drop the exception instead of keeping an identical one.
            if (amount == BudgetResolver.StandingFor(rows.Select(Entry), month))
            {
                if (thisMonthException != null) set.Remove(thisMonthException);
            }
            else if (thisMonthException == null)
            {
                set.Add(new T
                {
                    HouseholdId = householdId, CategoryId = categoryId,
                    Month = month, Kind = BudgetAmountKind.Exception, Amount = amount,
                });
            }
            else thisMonthException.Amount = amount;
            // A this-month change never touches standings or other months.
            return;
        }

        // From this month on, the new standing decides this month, so this month's exception goes.
        if (thisMonthException != null) set.Remove(thisMonthException);
        // Later standings are superseded; later exceptions go only on request. Past months keep theirs.
        foreach (var r in rows.Where(r => r.Month > month
            && (r.Kind == BudgetAmountKind.Standing || replaceLaterExceptions)))
            set.Remove(r);

        var standing = rows.FirstOrDefault(r => r.Month == month && r.Kind == BudgetAmountKind.Standing);
        // This is the standing that would apply here from earlier months alone. If it and the new
        // amount are both zero, no row is needed. Otherwise a row is kept even at zero, so it
        // overrides an earlier non-zero standing. For example, with a standing of 500 from
        // January, setting 0 from April stores 0 at April.
        var after = BudgetResolver.StandingFor(
            rows.Where(r => r.Month < month).Select(Entry), month);
        if (amount == 0 && after == 0)
        {
            if (standing != null) set.Remove(standing);
        }
        else if (standing == null)
        {
            set.Add(new T
            {
                HouseholdId = householdId, CategoryId = categoryId,
                Month = month, Kind = BudgetAmountKind.Standing, Amount = amount,
            });
        }
        else standing.Amount = amount;
    }

    /// <inheritdoc/>
    public async Task ClearExceptionAsync(Guid householdId, Guid categoryId, DateOnly month, CancellationToken ct = default)
    {
        month = BudgetResolver.MonthOf(month);
        // The table is chosen by the category's kind. A category not in the household counts as
        // expense here.
        var changed = await IsIncomeAsync(householdId, categoryId, ct)
            ? await RemoveExceptionAsync(db.IncomePlanAmounts, householdId, categoryId, month, ct)
            : await RemoveExceptionAsync(db.BudgetAmounts, householdId, categoryId, month, ct);
        // Nothing is saved when there was no exception to remove.
        if (changed) await db.SaveChangesAsync(ct);
    }

    private static async Task<bool> RemoveExceptionAsync<T>(
        DbSet<T> set, Guid householdId, Guid categoryId, DateOnly month, CancellationToken ct)
        where T : class, IDatedPlanAmount
    {
        var row = await set.FirstOrDefaultAsync(b => b.HouseholdId == householdId
            && b.CategoryId == categoryId && b.Month == month
            && b.Kind == BudgetAmountKind.Exception, ct);
        if (row is null) return false;
        set.Remove(row);
        return true;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<DateOnly>> LaterExceptionsAsync(
        Guid householdId, Guid categoryId, DateOnly month, CancellationToken ct = default)
    {
        month = BudgetResolver.MonthOf(month);
        return await IsIncomeAsync(householdId, categoryId, ct)
            ? await LaterExceptionsAsync(db.IncomePlanAmounts, householdId, categoryId, month, ct)
            : await LaterExceptionsAsync(db.BudgetAmounts, householdId, categoryId, month, ct);
    }

    private static async Task<IReadOnlyList<DateOnly>> LaterExceptionsAsync<T>(
        DbSet<T> set, Guid householdId, Guid categoryId, DateOnly month, CancellationToken ct)
        where T : class, IDatedPlanAmount
    {
        // These are the exception months strictly after the month, oldest first. Callers can use
        // them to decide on replaceLaterExceptions.
        return await set
            .Where(b => b.HouseholdId == householdId && b.CategoryId == categoryId
                && b.Kind == BudgetAmountKind.Exception && b.Month > month)
            .OrderBy(b => b.Month).Select(b => b.Month).ToListAsync(ct);
    }

    private static BudgetEntry Entry(IDatedPlanAmount b) => new(b.Month, b.Kind, b.Amount);

    /// <summary>A household's categories with what every read here needs about them.</summary>
    private sealed record Cat(Guid Id, string Name, string? IconKey,
        Guid? ParentId, CategoryKind Kind, CategoryNecessity? Necessity);

    private async Task<Dictionary<Guid, Cat>> CategoriesAsync(Guid householdId, CancellationToken ct)
        => await db.Categories.Where(c => c.HouseholdId == householdId)
            .Select(c => new Cat(c.Id, c.Name, c.IconKey, c.ParentId, c.Kind, c.Necessity))
            .ToDictionaryAsync(c => c.Id, ct);

    /// <summary>
    /// A category's necessity: its own setting wins; an undecided one follows its parent.
    /// Only expense categories have one.
    /// </summary>
    private static CategoryNecessity? Effective(Cat c, IReadOnlyDictionary<Guid, Cat> cats) =>
        c.Kind != CategoryKind.Expense ? null
        : c.Necessity ?? (c.ParentId is { } p && cats.TryGetValue(p, out var parent)
            ? parent.Necessity : null);

    private async Task<Dictionary<Guid, IReadOnlyList<BudgetCell>>> PlanAsync(Guid householdId,
        IReadOnlyDictionary<Guid, Cat> cats, IReadOnlyList<DateOnly> months, CancellationToken ct) =>
        await PlanAsync(db.BudgetAmounts, householdId, cats, months, ct, withSchedules: true);

    private async Task<Dictionary<Guid, IReadOnlyList<BudgetCell>>> PlanAsync<T>(
        DbSet<T> set, Guid householdId, IReadOnlyDictionary<Guid, Cat> cats,
        IReadOnlyList<DateOnly> months, CancellationToken ct, bool withSchedules = false)
        where T : class, IDatedPlanAmount
    {
        // Everything up to the window's last month: a standing set before the window still
        // applies in it.
        var lastMonth = months[^1];
        // There is no lower bound, because a standing set long before the window still governs its
        // months.
        var byCategory = (await set
                .Where(b => b.HouseholdId == householdId && b.Month <= lastMonth)
                .Select(b => new { b.CategoryId, b.Month, b.Kind, b.Amount })
                .ToListAsync(ct))
            .GroupBy(b => b.CategoryId)
            .ToDictionary(g => g.Key, g => g.Select(b => new BudgetEntry(b.Month, b.Kind, b.Amount)).ToList());

        // Loan and insurance schedules only feed the expense plan.
        var emis = withSchedules ? await ScheduledEmisAsync(householdId, cats, months, ct) : new();

        // EMIs and premiums fill only the months the budget itself leaves unset - a planned
        // amount always wins.
        var premiums = withSchedules ? await ScheduledPremiumsAsync(householdId, cats, months, ct) : new();

        // Every category with entries or a schedule is resolved against the same months.
        var result = new Dictionary<Guid, IReadOnlyList<BudgetCell>>();
        // Any category with planned entries, an EMI or a premium is resolved. Ids no longer in the
        // household's categories are skipped just below.
        foreach (var id in byCategory.Keys.Union(emis.Keys).Union(premiums.Keys))
        {
            // A missing category is a stale reference.
            if (!cats.ContainsKey(id)) continue;
            var own = byCategory.GetValueOrDefault(id) ?? [];
            var sched = emis.GetValueOrDefault(id);
            var prem = premiums.GetValueOrDefault(id);
            var cells = months.Select(m =>
            {
                // The budget's own figure is resolved first. Schedules fill a cell only when this
                // source is None.
                var (amount, source) = BudgetResolver.Resolve(own, m);
                var standing = BudgetResolver.StandingFor(own, m);
                // An EMI takes precedence over a premium when both land on the same category and
                // month.
                if (source == BudgetCellSource.None && sched is { } s
                    && s.TryGetValue(m, out var due) && due > 0)
                    return new BudgetCell(m, due, BudgetCellSource.Schedule, standing);
                if (source == BudgetCellSource.None && prem is { } p
                    && p.TryGetValue(m, out var pay) && pay > 0)
                    return new BudgetCell(m, pay, BudgetCellSource.Premium, standing);
                return new BudgetCell(m, amount, source, standing);
            }).ToList();

            // A category with nothing planned in the window gets no entry.
            if (cells.Any(c => c.Source != BudgetCellSource.None))
            {
                result[id] = cells;
            }
        }
        return result;
    }

    /// <summary>
    /// Per loan EMI category, the planned figure for each month from each loan's schedule:
    /// the periods with a payment, binned by the month they end in, within the window.
    /// </summary>
    private async Task<Dictionary<Guid, Dictionary<DateOnly, decimal>>> ScheduledEmisAsync(
        Guid householdId, IReadOnlyDictionary<Guid, Cat> cats,
        IReadOnlyList<DateOnly> months, CancellationToken ct)
    {
        var result = new Dictionary<Guid, Dictionary<DateOnly, decimal>>();
        if (loans is null) return result; // no loan wiring (e.g. narrow test setups): no schedule facet
        // This maps names to categories case-insensitively, taking the first of any duplicates,
        // regardless of kind or parent.
        var byName = cats.Values.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        try
        {
            // Loans are listed and detailed as of today, while the periods are binned against the
            // requested window.
            var today = DateOnly.FromDateTime(DateTime.Today);
            foreach (var loanSummary in await loans.ListAsync(householdId, today, ct))
            {
                if (!byName.TryGetValue(DefaultCategories.EmiCategory(loanSummary.Kind), out var categoryId))
                    continue;
                var detail = await loans.GetAsync(householdId, loanSummary.Id, today, ct);
                if (detail is null) continue;
                // An entry is created as soon as a loan matches, even if none of its periods fall
                // inside the window.
                var by = result.TryGetValue(categoryId, out var b) ? b : result[categoryId] = [];
                foreach (var p in detail.Schedule.Periods.Where(p => p.Payment > 0))
                {
                    // A period is billed to the month in which it ends.
                    var m = BudgetResolver.MonthOf(p.To);
                    if (m < months[0] || m > months[^1]) continue;
                    by[m] = by.GetValueOrDefault(m) + p.Payment;
                }
            }
        }
        catch (Exception)
        {
            // The loan facet is best-effort: a failure leaves what was gathered so far.
        }
        return result;
    }

    /// <summary>
    /// Per insurance category, the planned premium per month from each active policy's
    /// schedule, billed to the Insurance subcategory named for its type, or to Insurance
    /// itself when there is none.
    /// </summary>
    private async Task<Dictionary<Guid, Dictionary<DateOnly, decimal>>> ScheduledPremiumsAsync(
        Guid householdId, IReadOnlyDictionary<Guid, Cat> cats,
        IReadOnlyList<DateOnly> months, CancellationToken ct)
    {
        var result = new Dictionary<Guid, Dictionary<DateOnly, decimal>>();
        var policies = await db.InsurancePolicies
            .Where(p => p.HouseholdId == householdId && p.Status == PolicyStatus.Active
                && p.PremiumAmount > 0 && p.NextPremiumDueDate != null)
            .ToListAsync(ct);
        // Without active policies that have a premium and a due date, there is nothing to
        // schedule.
        if (policies.Count == 0) return result;
        // The top-level Insurance expense category.
        var parent = cats.Values.FirstOrDefault(c => c.ParentId == null
            && c.Kind == CategoryKind.Expense
            && string.Equals(c.Name, "Insurance", StringComparison.OrdinalIgnoreCase));
        if (parent is null) return result;
        var byName = cats.Values.Where(c => c.ParentId == parent.Id)
            .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var from = months[0];
        var last = months[^1];
        // This is the last day of the window's last month. For months running January to December,
        // it is 31 December.
        var to = last.AddMonths(1).AddDays(-1);
        foreach (var p in policies)
        {
            // A policy whose type has no Insurance subcategory is billed to Insurance itself.
            var categoryId = byName.GetValueOrDefault(
                Application.Insurance.PremiumSchedule.BudgetCategory(p.Category), parent.Id);
            var by = result.TryGetValue(categoryId, out var b) ? b : result[categoryId] = [];
            foreach (var due in Application.Insurance.PremiumSchedule.DueDates(p, from, to))
            {
                var m = BudgetResolver.MonthOf(due);
                by[m] = by.GetValueOrDefault(m) + p.PremiumAmount;
            }
        }
        return result;
    }

    /// <summary>The outflows a budget counts: uncategorised ones included, transfers excluded.</summary>
    private IQueryable<Transaction> SpendQuery(Guid householdId, DateOnly first, DateOnly last)
    {
        // Transfers are not spending, except a loan payment: a transfer filed under a Loans
        // subcategory is the EMI itself, and the Budget screen counts it.
        var loansCategory = "Loans";
        // Only outflows count. Rows on loan-type accounts are excluded whatever their category.
        return db.Transactions
            .Join(db.Accounts, t => t.AccountId, a => a.Id, (t, a) => new { t, a })
            .Where(x => x.t.HouseholdId == householdId
                && x.t.PostedDate >= first && x.t.PostedDate <= last
                && x.t.Amount < 0
                && x.a.Type != AccountType.Loan
                && (x.t.Type != TransactionType.Transfer
                    || db.Categories.Any(c => c.Id == x.t.CategoryId
                        && c.Parent != null
                        && c.Parent!.Name == loansCategory)))
            .Select(x => x.t);
    }

    private async Task<Dictionary<Guid, decimal>> SpendAsync(
        Guid householdId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        return await SpendQuery(householdId, from, to)
            .GroupBy(t => t.CategoryId)
            .Select(g => new { CategoryId = g.Key, Spent = -g.Sum(t => t.Amount) })
            .ToDictionaryAsync(
                r => r.CategoryId == null ? Guid.Empty : r.CategoryId.Value, r => r.Spent, ct);
    }

    private async Task<IReadOnlyList<BudgetTrendPoint>> TrendAsync(Guid householdId,
        DateOnly from, DateOnly to, decimal limit, CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The trend runs only up to today. A window that starts in the future yields no points.
        var last = to < today ? to : today;
        if (last < from) return [];

        var byDay = await SpendQuery(householdId, from, last)
            .GroupBy(t => t.PostedDate)
            .Select(g => new { Date = g.Key, Spent = -g.Sum(t => t.Amount) })
            .ToDictionaryAsync(d => d.Date, d => d.Spent, ct);

        // The pace line spreads the limit over the whole window. With a limit of 3000 over 30
        // days, day 10 shows 1000.
        var span = to.DayNumber - from.DayNumber + 1;
        var result = new List<BudgetTrendPoint>(last.DayNumber - from.DayNumber + 1);
        var running = 0m;
        for (var d = from; d <= last; d = d.AddDays(1))
        {
            running += byDay.GetValueOrDefault(d);
            var elapsed = d.DayNumber - from.DayNumber + 1;
            result.Add(new BudgetTrendPoint(d, running, span > 0 ? limit * elapsed / span : 0m));
        }
        return result;
    }

    /// <summary>
    /// Moves a household's legacy budget rows into the monthly plan, once. A
    /// <see cref="BudgetPeriod.Monthly"/> row carries over as is; a <see cref="BudgetPeriod.Yearly"/>
    /// row becomes a twelfth of its figure, rounded to the nearest hundred. Either becomes a
    /// standing from the month of the household's first transaction, or this month when there
    /// is none.
    /// </summary>
    private async Task MigrateLegacyAsync(Guid householdId, CancellationToken ct)
    {
        var legacy = await db.Budgets.Where(b => b.HouseholdId == householdId).ToListAsync(ct);
        // Legacy rows are deleted below, so after the first run this returns straight away.
        if (legacy.Count == 0) return;

        // The standing starts at the oldest transaction, so every month of recorded spend
        // is under it.
        var firstPosted = await db.Transactions.Where(t => t.HouseholdId == householdId)
            .OrderBy(t => t.PostedDate).Select(t => (DateOnly?)t.PostedDate).FirstOrDefaultAsync(ct)
            ?? DateOnly.FromDateTime(DateTime.Today);

        // The standing is dated from the first of the earliest transaction's month.
        var from = BudgetResolver.MonthOf(firstPosted);
        var categoriesWithStanding = await db.BudgetAmounts.Where(b => b.HouseholdId == householdId)
            .Select(b => b.CategoryId).Distinct().ToListAsync(ct);

        // A category that already has monthly amounts keeps them; its legacy rows are only
        // dropped, so they never become a second standing.
        foreach (var group in legacy.Where(b => b.CategoryId != null).GroupBy(b => b.CategoryId!.Value))
        {
            if (categoriesWithStanding.Contains(group.Key)) continue;
            // A monthly row wins over a yearly one for the same category.
            var amount = group.FirstOrDefault(b => b.Period == BudgetPeriod.Monthly)?.Amount
                ?? (group.FirstOrDefault(b => b.Period == BudgetPeriod.Yearly)?.Amount is { } yearly
                    ? Math.Round(yearly / 12m / 100m, MidpointRounding.AwayFromZero) * 100m
                    : 0m);
            // A zero result, or a row with nothing usable, creates no standing.
            if (amount <= 0) continue;
            db.BudgetAmounts.Add(new BudgetAmount
            {
                HouseholdId = householdId, CategoryId = group.Key,
                Month = from, Kind = BudgetAmountKind.Standing, Amount = amount,
            });
        }
        // Every legacy row is removed, including those without a category and those skipped above.
        db.Budgets.RemoveRange(legacy);
        await db.SaveChangesAsync(ct);
    }

    private static IReadOnlyList<DateOnly> MonthsIn(DateOnly from, DateOnly to)
    {
        var months = new List<DateOnly>();
        // This produces the first of each month from the start's month while it is not after the
        // end date.
        for (var m = BudgetResolver.MonthOf(from); m <= to; m = m.AddMonths(1)) months.Add(m);
        return months;
    }

    /// <summary>The display window containing <paramref name="anchor"/>, inclusive.</summary>
    private static (DateOnly From, DateOnly To) Window(
        BudgetPeriod period, DateOnly? anchor, BudgetYearStart yearStart)
    {
        var a = anchor ?? DateOnly.FromDateTime(DateTime.Today);
        if (period == BudgetPeriod.Yearly)
        {
            var months = BudgetResolver.YearOf(a, yearStart);
            var start = months[0];
            // The window ends on the last day of the plan year's final month.
            var end = months[^1].AddMonths(1);
            return (start, end.AddDays(-1));
        }
        // A month window runs from the 1st to the month's last day, so leap-year Februaries end on
        // the 29th.
        return (new DateOnly(a.Year, a.Month, 1), new DateOnly(a.Year, a.Month, DateTime.DaysInMonth(a.Year, a.Month)));
    }
}
