/*
 * Tests the per-person tax-year view against a fixed "today", using three cases: a running year
 * with salary, a realised long-term equity gain, an 80C deduction and one advance-tax payment; a
 * member with nothing of their own; and a year before any data. Each test seeds a household
 * through SeedHouseholdAsync in a ClockedApp and writes ledger rows, trades or adjustments in one
 * scope. It then reads TaxYearService.GetAsync in a fresh scope, so the view is built from what
 * was saved. ClockedApp runs the program's registrations over a temporary SQLite file, with a
 * FixedClock and a price client that throws on any call.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Pricing;
using TeldaRex.Application.Tax;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Tax;
using TeldaRex.Infrastructure;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests.Tax;

public class TaxYearServiceTests
{
    // "Today" for every test: 20 Nov 2025, inside FY 2025-26, with eight months (Apr–Nov) gone.
    private static readonly DateTimeOffset Now = new(2025, 11, 20, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// FinancialYear(2025) is April 2025 to March 2026, as the instalment dates from June 2025 to
    /// March 2026 below show.
    /// </summary>
    private static readonly FinancialYear Fy2025 = new(2025);

    [Fact]
    public async Task A_running_year_projects_salary_keeps_a_realised_long_term_gain_and_an_80C_line_and_schedules_advance_tax()
    {
        // The fixed clock decides IsCurrent, AsOf and how many months remain to project, so
        // results do not depend on the machine's date.
        using var app = new ClockedApp(Now);
        var (householdId, self, _) = await SeedHouseholdAsync(app);

        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<TeldaRexDbContext>();
            var ledger = scope.ServiceProvider.GetRequiredService<ITransactionService>();
            var tax = scope.ServiceProvider.GetRequiredService<TaxYearService>();
            var categories = await db.Categories.Where(c => c.HouseholdId == householdId).ToListAsync();
            var salary = categories.Single(c => c.Name == "Salary").Id;
            var incomeTax = categories.Single(c => c.Name == "Income tax").Id;
            var bank = await db.Accounts.SingleAsync(a => a.HouseholdId == householdId && a.Type == AccountType.Savings);
            var demat = await db.Accounts.SingleAsync(a => a.HouseholdId == householdId && a.Type == AccountType.Equity);

            // Salary of 1,50,000 credited on the 1st of each month, April to November: 8 months so far.
            var rows = Enumerable.Range(0, 8)
                .Select(i => new NewTransaction(bank.Id, new DateOnly(2025, 4, 1).AddMonths(i), 150_000m, "SALARY ACME", salary, CategorySource.Manual))
                .ToList();
            // One advance-tax payment, on the September due date itself.
            rows.Add(new NewTransaction(bank.Id, new DateOnly(2025, 9, 15), -80_000m, "ADVANCE TAX CHALLAN", incomeTax, CategorySource.Manual));
            // The −80,000 row under the "Income tax" category is what the view later reports as a
            // self-paid tax payment.
            await ledger.AddManyAsync(householdId, rows);

            // 100 shares bought May 2024 at 1,000 and sold July 2025 at 3,000: a 2,00,000 long-term equity gain.
            var stock = new Security { Symbol = "ACME", Name = "Acme Industries", Kind = SecurityKind.Equity, Currency = "INR" };
            db.Securities.Add(stock);
            db.SecurityTransactions.AddRange(
                Trade(householdId, demat.Id, stock.Id, new DateOnly(2024, 5, 10), TradeType.Buy, 100, 1_000m),
                Trade(householdId, demat.Id, stock.Id, new DateOnly(2025, 7, 1), TradeType.Sell, 100, 3_000m));
            await db.SaveChangesAsync();

            // A null member puts the 80C line on the household's own person, here "Self".
            await tax.AddAdjustmentAsync(householdId, null, Fy2025, TaxAdjustmentKind.Deduction, 150_000m, "ELSS", section: "80C");
        }

        TaxYearView view;
        // A new scope gives a new DbContext, so the view is built from what was saved rather than
        // from entities still tracked above.
        using (var scope = app.Services.CreateScope())
            view = await scope.ServiceProvider.GetRequiredService<TaxYearService>().GetAsync(householdId, null, Fy2025);

        Assert.True(view.IsCurrent);
        // For a running year, AsOf is the clock's date.
        Assert.Equal(new DateOnly(2025, 11, 20), view.AsOf);
        Assert.Equal(self, view.Person.MemberId);

        // Salary: 12,00,000 so far, carried on at 1,50,000 a month for Dec–Mar.
        Assert.Equal(1_200_000m, view.SoFar.Salary);
        // Eight credits of 1,50,000 make 12,00,000; the remaining four months, December to March,
        // add 6,00,000, giving 18,00,000.
        Assert.Equal(1_800_000m, view.Projected.Salary);

        // The sale lands in equity LTCG, counted once and not projected.
        var ltcg = Assert.Single(view.Heads, h => h.Head == TaxHead.EquityLong);
        // The gain is 100 × (3,000 − 1,000) = 2,00,000, from shares held from May 2024 to July
        // 2025.
        var sale = Assert.Single(ltcg.Items);
        Assert.Equal(new DateOnly(2025, 7, 1), sale.Date);
        Assert.Equal(200_000m, sale.Counted);
        // A realised gain is not extrapolated, so the projected LTCG equals the single sale.
        Assert.Equal(200_000m, view.Projected.EquityLtcg);
        Assert.Equal(0m, view.Projected.EquityStcg);

        // The 80C line is an input; only the old regime takes it off.
        Assert.Equal(150_000m, Assert.Single(view.Projected.Deductions, d => d.Key == "80C").Value);
        Assert.Equal(150_000m, view.Old.Deductions);
        Assert.Equal("80C", Assert.Single(view.Old.DeductionLines).Label);
        Assert.Equal(0m, view.New.Deductions);

        // Both regimes are the engine run on the projected inputs.
        Assert.Equal(Json(IndiaIncomeTax.Compute(view.Projected, TaxRegimeChoice.New, Fy2025)), Json(view.New));
        Assert.Equal(Json(IndiaIncomeTax.Compute(view.Projected, TaxRegimeChoice.Old, Fy2025)), Json(view.Old));
        Assert.Equal(160_550m, view.New.TotalTax);
        Assert.Equal(313_950m, view.Old.TotalTax);
        // New is chosen because its 1,60,550 is below the old regime's 3,13,950; ChosenByPerson
        // stays false because no regime was picked by hand.
        Assert.Equal(TaxRegimeChoice.New, view.Chosen);
        Assert.False(view.ChosenByPerson);

        // The payment is recorded as self-paid tax.
        var payment = Assert.Single(view.Payments);
        Assert.Equal(80_000m, payment.Amount);
        Assert.False(payment.IsTds);

        // Four dates at 15/45/75/100% of the liability. The gain (sold 1 July) is not yet in the June figure.
        var liability = view.New.TotalTax;
        // Zeroing the gain gives the tax as it stood before the July sale: 1,50,800, or 9,750 less
        // than the full liability.
        var beforeSale = IndiaIncomeTax.Compute(view.Projected with { EquityLtcg = 0m }, TaxRegimeChoice.New, Fy2025).TotalTax;
        Assert.Equal(150_800m, beforeSale);
        // Traced values: June is 1,50,800 × 0.15 = 22,620 with nothing paid. September is 1,60,550
        // × 0.45 = 72,247.5, which Math.Round's default to-even rounding takes to 72,248; the
        // payment made on that date counts, and the shortfall stays 0. December is 1,20,412.5,
        // rounded to 1,20,412, leaving 40,412 short. March is 1,60,550 − 80,000 = 80,550.
        Assert.Collection(view.Instalments,
            i => Expect(i, new(2025, 6, 15), 0.15m, Math.Round(beforeSale * 0.15m, 0), 0m, 22_620m),
            i => Expect(i, new(2025, 9, 15), 0.45m, Math.Round(liability * 0.45m, 0), 80_000m, 0m),
            i => Expect(i, new(2025, 12, 15), 0.75m, Math.Round(liability * 0.75m, 0), 80_000m, 40_412m),
            i => Expect(i, new(2026, 3, 15), 1m, liability, 80_000m, 80_550m));
        // The next instalment is the first due date after 20 November 2025.
        Assert.Equal(new DateOnly(2025, 12, 15), view.NextInstalment?.Due);

        // A running year keeps its monthly snapshot.
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<TeldaRexDbContext>();
            // SingleAsync requires exactly one snapshot for the household, dated the first of the
            // clock's month.
            var snapshot = await db.TaxPlanSnapshots.SingleAsync(s => s.HouseholdId == householdId);
            Assert.Equal(new DateOnly(2025, 11, 1), snapshot.Month);
        }
    }

    [Fact]
    public async Task A_member_with_nothing_of_their_own_gets_an_empty_year_not_the_household_persons_data()
    {
        using var app = new ClockedApp(Now);
        // The spouse owns no accounts, so the salary below lands in Self's savings account.
        var (householdId, _, spouse) = await SeedHouseholdAsync(app);
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<TeldaRexDbContext>();
            var salary = await db.Categories.SingleAsync(c => c.HouseholdId == householdId && c.Name == "Salary");
            var bank = await db.Accounts.SingleAsync(a => a.HouseholdId == householdId && a.Type == AccountType.Savings);
            await scope.ServiceProvider.GetRequiredService<ITransactionService>()
                .AddAsync(householdId, bank.Id, new DateOnly(2025, 5, 1), 150_000m, "SALARY ACME", salary.Id);
            // A household-level line (no member) belongs to the household's own person, not the spouse.
            await scope.ServiceProvider.GetRequiredService<TaxYearService>()
                .AddAdjustmentAsync(householdId, null, Fy2025, TaxAdjustmentKind.Deduction, 150_000m, "PPF", section: "80C");
        }

        TaxYearView view;
        using (var scope = app.Services.CreateScope())
            view = await scope.ServiceProvider.GetRequiredService<TaxYearService>().GetAsync(householdId, spouse, Fy2025);

        Assert.Equal(spouse, view.Person.MemberId);
        Assert.Equal("Ravi", view.Person.Name);
        Assert.True(view.IsCurrent);
        Assert.Empty(view.Heads);
        Assert.Empty(view.Adjustments);
        Assert.Empty(view.Projected.Deductions);
        Assert.Equal(0m, view.New.TotalTax);
        Assert.Equal(0m, view.Old.TotalTax);
        // With both regimes at zero, the choice falls to New, and a zero liability produces no
        // instalments.
        Assert.Equal(TaxRegimeChoice.New, view.Chosen);
        Assert.Empty(view.Instalments);
        Assert.Null(view.NextInstalment);
    }

    [Fact]
    public async Task A_year_before_any_data_is_a_closed_empty_year_and_keeps_no_snapshot()
    {
        using var app = new ClockedApp(Now);
        var (householdId, self, _) = await SeedHouseholdAsync(app);
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<TeldaRexDbContext>();
            var salary = await db.Categories.SingleAsync(c => c.HouseholdId == householdId && c.Name == "Salary");
            var bank = await db.Accounts.SingleAsync(a => a.HouseholdId == householdId && a.Type == AccountType.Savings);
            var demat = await db.Accounts.SingleAsync(a => a.HouseholdId == householdId && a.Type == AccountType.Equity);
            await scope.ServiceProvider.GetRequiredService<ITransactionService>()
                .AddAsync(householdId, bank.Id, new DateOnly(2024, 4, 1), 150_000m, "SALARY ACME", salary.Id);
            var stock = new Security { Symbol = "ACME", Name = "Acme Industries", Kind = SecurityKind.Equity, Currency = "INR" };
            db.Securities.Add(stock);
            db.SecurityTransactions.AddRange(
                Trade(householdId, demat.Id, stock.Id, new DateOnly(2024, 5, 10), TradeType.Buy, 100, 1_000m),
                Trade(householdId, demat.Id, stock.Id, new DateOnly(2025, 7, 1), TradeType.Sell, 100, 3_000m));
            await db.SaveChangesAsync();
        }

        // FinancialYear(2020) ends on 31 March 2021, well before the 2024 salary and the trades.
        var year = new FinancialYear(2020);
        TaxYearView view;
        using (var scope = app.Services.CreateScope())
            view = await scope.ServiceProvider.GetRequiredService<TaxYearService>().GetAsync(householdId, null, year);

        Assert.Equal(self, view.Person.MemberId);
        Assert.Equal(41, view.Person.Age);   // born 15 Aug 1979, aged at 31 Mar 2021
        Assert.False(view.IsCurrent);
        // A closed year is viewed as at its last day, not as at the clock's date.
        Assert.Equal(year.End, view.AsOf);
        Assert.Empty(view.Heads);
        Assert.Empty(view.Payments);
        Assert.Equal(0m, view.Projected.Salary);
        Assert.Equal(0m, view.New.TotalTax);
        Assert.Equal(0m, view.Old.TotalTax);
        Assert.Empty(view.Instalments);
        Assert.Null(view.NextInstalment);

        // Viewing a past year must not write a plan snapshot.
        using (var scope = app.Services.CreateScope())
            Assert.Empty(await scope.ServiceProvider.GetRequiredService<TeldaRexDbContext>().TaxPlanSnapshots.ToListAsync());
    }

    // ---- helpers ------------------------------------------------------------------------------

    private static void Expect(AdvanceTaxInstalment i, DateOnly due, decimal share, decimal dueByThen, decimal paid, decimal shortfall)
    {
        // The checks are field by field; the September row shows that overpaying by a date gives a
        // zero shortfall, not a negative one.
        Assert.Equal(due, i.Due);
        Assert.Equal(share, i.CumulativeShare);
        Assert.Equal(dueByThen, i.DueByThen);
        Assert.Equal(paid, i.PaidByThen);
        Assert.Equal(shortfall, i.Shortfall);
    }

    /// <summary>
    /// JsonSerializer with default options writes public properties, which is what the equality
    /// checks above rely on.
    /// </summary>
    private static string Json(TaxComputation c) => JsonSerializer.Serialize(c);

    /// <summary>An INR trade as the program records a hand-entered one: rate 1, first-in first-out relief.</summary>
    private static SecurityTransaction Trade(Guid householdId, Guid accountId, Guid securityId, DateOnly date, TradeType type, decimal quantity, decimal price) => new()
    {
        HouseholdId = householdId, AccountId = accountId, SecurityId = securityId, TradeDate = date, Type = type,
        Quantity = quantity, Price = price, Currency = "INR", FxRateToInr = 1m, Notes = "Manual",
    };

    /// <summary>A household with its default categories, "Self" holding a bank and a demat account, and a spouse with none.</summary>
    private static async Task<(Guid Household, Guid Self, Guid Spouse)> SeedHouseholdAsync(ClockedApp app)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TeldaRexDbContext>();
        var household = new Household { Name = "Rao household" };
        // The birth date of 15 August 1979 gives age 41 at 31 March 2021; the spouse has no birth
        // date.
        var self = new Member { HouseholdId = household.Id, DisplayName = "Asha", Relationship = RelationshipType.Self, DateOfBirth = new DateOnly(1979, 8, 15) };
        var spouse = new Member { HouseholdId = household.Id, DisplayName = "Ravi", Relationship = RelationshipType.Spouse };
        db.AddRange(household, self, spouse,
            new Account { HouseholdId = household.Id, MemberId = self.Id, Name = "HDFC Savings", Type = AccountType.Savings, AssetClass = AssetClass.Cash },
            new Account { HouseholdId = household.Id, MemberId = self.Id, Name = "Zerodha", Type = AccountType.Equity, AssetClass = AssetClass.EquityIndia });
        await db.SaveChangesAsync();
        // Default categories are added after the household is saved; the tests look up "Salary"
        // and "Income tax" among them.
        await scope.ServiceProvider.GetRequiredService<ITransactionService>().EnsureDefaultCategoriesAsync(household.Id);
        return (household.Id, self.Id, spouse.Id);
    }

    /// <summary>
    /// The program's registrations, as <see cref="TestApp"/> builds them, with a fixed clock registered after them
    /// and a price client that refuses every call (TaxYearService reaches IPriceClient through the loan services).
    /// </summary>
    private sealed class ClockedApp : IDisposable
    {
        /// <summary>
        /// Each ClockedApp gets its own temporary folder, which holds the database file.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("teldarex-tax-").FullName;
        public ServiceProvider Services { get; }

        public ClockedApp(DateTimeOffset now)
        {
            var services = new ServiceCollection();
            services.AddTeldaRexApplication();
            services.AddTeldaRexInfrastructure(Path.Combine(folder, "teldarex.db"), new AiOptions());
            // Registered after the program's own services, this TimeProvider is the one
            // GetRequiredService returns.
            services.AddSingleton<TimeProvider>(new FixedClock(now));
            // The host adds the price API with AddPriceClient; nothing here should reach it.
            services.AddSingleton(DispatchProxy.Create<IPriceClient, NoPrices>());
            Services = services.BuildServiceProvider();
            using var scope = Services.CreateScope();
            // Migrate creates the schema before any test opens a scope.
            scope.ServiceProvider.GetRequiredService<TeldaRexDbContext>().Database.Migrate();
        }

        public void Dispose()
        {
            Services.Dispose();
            // Clearing SQLite's connection pools releases pooled handles on the database file, so
            // the folder can be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// DispatchProxy.Create needs a proxy type that is not sealed and has a parameterless
    /// constructor.
    /// </summary>
    public class NoPrices : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new InvalidOperationException($"Unexpected price lookup: {targetMethod?.Name}");
    }

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Every clock read returns the same instant, and with a UTC local zone, local-date
        /// conversions of it also give 20 November 2025.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
}
