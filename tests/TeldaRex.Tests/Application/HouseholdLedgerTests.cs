/*
 * Runs the household-scoped ledger services on a test host where two households share one
 * database. Each test seeds entities through ITeldaRexDbContext, saves them, then resolves the
 * services from the same DI scope. The tests check that a category can't be set across households,
 * either by transaction or by category. They check that the cashflow window stops at the month of
 * the given today. They check that a statement file already imported is detected per household,
 * not across the whole database.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Tests.Application;

/// <summary>The ledger's jobs keep to the household they are asked for: the demo household sits beside the real one.</summary>
public class HouseholdLedgerTests
{
    /// <summary>
    /// Only adds the household and its account to the context, without saving. Callers must call
    /// SaveChangesAsync before any service reads them.
    /// </summary>
    private static (Household Household, Account Account) AddHousehold(ITeldaRexDbContext db, string name)
    {
        var household = new Household { Name = name };
        var account = new Account { HouseholdId = household.Id, Name = "Savings", Type = AccountType.Savings, AssetClass = AssetClass.Cash };
        db.Households.Add(household);
        db.Accounts.Add(account);
        return (household, account);
    }

    /// <summary>
    /// A debit of -100 whose household is copied from the account. The hash joins the description
    /// and the date, so the same description on different days gives distinct values.
    /// </summary>
    private static Transaction Spend(Account account, DateOnly date, string description = "UPI SWIGGY") => new()
    {
        HouseholdId = account.HouseholdId, AccountId = account.Id, PostedDate = date, Amount = -100m,
        Type = TransactionType.Debit, Description = description, NormalizedDescriptionHash = description + date,
    };

    [Fact]
    public async Task A_category_is_set_only_on_the_households_own_transaction_and_to_its_own_category()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var (real, realAccount) = AddHousehold(db, "Real");
        var (demo, demoAccount) = AddHousehold(db, "Demo Household");
        // Both households get a category named Food, so the service has to tell them apart by
        // household, since the names are the same.
        var realFood = new Category { HouseholdId = real.Id, Name = "Food", Kind = CategoryKind.Expense };
        var demoFood = new Category { HouseholdId = demo.Id, Name = "Food", Kind = CategoryKind.Expense };
        var mine = Spend(realAccount, new DateOnly(2026, 11, 2));
        var theirs = Spend(demoAccount, new DateOnly(2026, 11, 2));
        db.Categories.AddRange(realFood, demoFood);
        db.Transactions.AddRange(mine, theirs);
        await db.SaveChangesAsync();
        var transactions = app.Get<ITransactionService>(scope);
        var edits = app.Get<ICategoryEditService>(scope);

        // Each of the four failing calls crosses the household line once: either the transaction
        // or the category belongs to the demo household. Both services must refuse each case with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transactions.SetCategoryAsync(real.Id, theirs.Id, realFood.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => transactions.SetCategoryAsync(real.Id, mine.Id, demoFood.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => edits.ApplyAsync(real.Id, theirs.Id, realFood.Id, CategoryMatchScope.OnlyThis));
        await Assert.ThrowsAsync<InvalidOperationException>(() => edits.ApplyAsync(real.Id, mine.Id, demoFood.Id, CategoryMatchScope.OnlyThis));
        // The one pairing where the transaction and the category share a household goes through.
        await transactions.SetCategoryAsync(real.Id, mine.Id, realFood.Id);

        // AsNoTracking reads the stored values rather than the entities this context already
        // tracks, so the asserts see what was saved.
        var rows = await db.Transactions.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.CategoryId);
        Assert.Equal(realFood.Id, rows[mine.Id]);
        // The demo transaction is still uncategorised, so the refused calls wrote nothing.
        Assert.Null(rows[theirs.Id]);
    }

    [Fact]
    public async Task The_cashflow_ends_with_the_month_of_today_whatever_is_dated_later()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var (household, account) = AddHousehold(db, "Real");
        // One spend falls in the month before today's month, one on the last day of today's month,
        // and one on the first day after it.
        db.Transactions.AddRange(Spend(account, new DateOnly(2026, 11, 20)), Spend(account, new DateOnly(2026, 12, 31)),
            Spend(account, new DateOnly(2027, 1, 1)));
        await db.SaveChangesAsync();

        // Asks for two months with today fixed in mid-December, so the result doesn't depend on
        // the real clock.
        var months = await app.Get<SpendingAnalyzer>(scope).GetCashflowAsync(household.Id, 2, today: new DateOnly(2026, 12, 17));

        // Exactly two months come back, ending with today's month. The spend dated in the
        // following month doesn't add a third.
        Assert.Equal([new DateOnly(2026, 11, 1), new DateOnly(2026, 12, 1)], months.Select(m => m.Month));
    }

    [Fact]
    public async Task A_statement_file_one_household_imported_can_still_be_imported_into_another()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var (demo, _) = AddHousehold(db, "Demo Household");
        var (real, _) = AddHousehold(db, "Real");
        var pdf = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "plain.pdf"));
        // The demo household already has a committed import of this file, keyed by its lowercase
        // hex SHA-256.
        db.StatementImports.Add(new StatementImport
        {
            HouseholdId = demo.Id, SourceFileName = "april.pdf", Status = ImportStatus.Committed,
            FileSha256 = Convert.ToHexStringLower(SHA256.HashData(pdf)),
        });
        await db.SaveChangesAsync();
        var ingestion = app.Get<IStatementIngestionService>(scope);

        // The real household has no import with this hash, so it isn't reported as already
        // imported.
        var result = await ingestion.IngestAsync(new IngestFile("april.pdf", pdf), null, real.Id);
        // The same bytes sent to the demo household match its stored hash.
        var again = await ingestion.IngestAsync(new IngestFile("april.pdf", pdf), null, demo.Id);

        Assert.NotEqual(IngestionStatus.AlreadyImported, result.Status);
        Assert.Equal(IngestionStatus.AlreadyImported, again.Status);
        // The seeded row plus one, so the real household's import added a row and the demo repeat
        // added none.
        Assert.Equal(2, await db.StatementImports.CountAsync());
    }
}
