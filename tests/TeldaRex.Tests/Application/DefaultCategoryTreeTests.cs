/*
 * Checks that the standard category tree is still seeded when an insurance policy is the first
 * thing added to a brand-new household. The test signs in and begins a session to get the
 * household, adds a savings account, and records a yearly term policy paid from it. It then asks
 * for the default categories the way the Categories page and Quick add do. The result must hold
 * the usual income and expense names and exactly one Insurance category.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Services;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Insurance;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests.Application;

public class DefaultCategoryTreeTests
{
    [Fact]
    public async Task A_policy_added_first_in_a_new_household_leaves_the_standard_tree_in_place()
    {
        // migrate: false starts from an empty data folder, so sign-in and session startup create
        // the schema themselves.
        using var app = new TestApp(migrate: false);
        using var scope = app.Services.CreateScope();
        var (user, _) = await app.Get<AccountSwitcher>(scope).SignInAsync(CloudProvider.Microsoft);
        await app.Get<SessionStartup>(scope).BeginAsync(user);
        var household = app.Get<AppSession>(scope).HouseholdId;
        var db = app.Get<TeldaRexDbContext>(scope);
        var bank = new Account { HouseholdId = household, Name = "Savings", Type = AccountType.Savings, AssetClass = AssetClass.Cash };
        db.Accounts.Add(bank);
        await db.SaveChangesAsync();

        // The policy is added before any default category exists, and its premium account is the
        // savings account saved just above.
        await app.Get<IInsurancePolicyService>(scope).AddAsync(household, new PolicyInput(
            InsuranceCategory.Term, "iProtect", null, "ICICI Prudential", null, "T-1", null, 10_000_000m, [], null,
            18_000m, PremiumFrequency.Yearly, new DateOnly(2027, 3, 1), null, null, null, null, null, null,
            "[]", "[]", PolicyStatus.Active, bank.Id, null));
        // As the Categories page and Quick add ask for them.
        await app.Get<ITransactionService>(scope).EnsureDefaultCategoriesAsync(household);

        var names = await db.Categories.Where(c => c.HouseholdId == household).Select(c => c.Name).ToListAsync();
        Assert.Contains("Salary", names);
        Assert.Contains("Groceries", names);
        // Single rather than Contains: a second Insurance row would mean the seeding added its own
        // beside the one already there.
        Assert.Single(names, n => n == "Insurance");
    }
}
