using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Tests.Application;

/// <summary>
/// Retirement-scheme account types carry a fixed asset class; every other type only gets a
/// suggestion that the user may override.
/// </summary>
public class AccountClassRulesTests
{
    [Fact]
    public void Only_the_retirement_schemes_have_a_fixed_class()
    {
        Assert.All([AccountType.Ppf, AccountType.Nps, AccountType.Epf],
            t => Assert.Equal(AssetClass.Retirement, AccountClassRules.FixedClass(t)));
        Assert.Null(AccountClassRules.FixedClass(AccountType.MutualFundFolio));
    }

    [Fact]
    public void Suggested_offers_the_fixed_class_then_the_type_default_then_keeps_the_current_one()
    {
        Assert.Equal(AssetClass.Retirement, AccountClassRules.Suggested(AccountType.Epf, AssetClass.Cash));
        Assert.Equal(AssetClass.FixedIncome, AccountClassRules.Suggested(AccountType.RecurringDeposit, AssetClass.Cash));
        Assert.Equal(AssetClass.Liability, AccountClassRules.Suggested(AccountType.CreditCard, AssetClass.Cash));
        // This last case passes the class already held, and the result must equal it.
        Assert.Equal(AssetClass.MutualFund, AccountClassRules.Suggested(AccountType.MutualFundFolio, AssetClass.MutualFund));
    }

    [Fact]
    public void Enforce_overrules_a_posted_class_only_for_retirement_schemes()
    {
        Assert.Equal(AssetClass.Retirement, AccountClassRules.Enforce(AccountType.Nps, AssetClass.EquityIndia));
        // A type with no fixed class keeps whatever class was posted, even one that differs from
        // its suggestion.
        Assert.Equal(AssetClass.EquityInternational, AccountClassRules.Enforce(AccountType.Equity, AssetClass.EquityInternational));
    }

    [Fact]
    public async Task Repair_moves_misfiled_schemes_back_to_retirement_once_and_leaves_the_rest()
    {
        using var app = new TestApp();
        var household = new Household { Name = "H" };
        Account A(string name, AccountType type, AssetClass cls) =>
            new() { HouseholdId = household.Id, Name = name, Type = type, AssetClass = cls };

        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<ITeldaRexDbContext>(scope);
            db.Households.Add(household);
            db.Accounts.AddRange(
                A("EPF", AccountType.Epf, AssetClass.Cash),
                A("NPS", AccountType.Nps, AssetClass.EquityIndia),
                A("PPF", AccountType.Ppf, AssetClass.Retirement),
                A("Savings", AccountType.Savings, AssetClass.Cash));
            await db.SaveChangesAsync();

            // EPF and NPS are misfiled, while PPF is already Retirement and Savings has no fixed
            // class, so two rows change. The second call finds nothing left to change, which shows
            // the repair can be run repeatedly.
            Assert.Equal(2, await AccountClassRules.RepairAsync(db));
            Assert.Equal(0, await AccountClassRules.RepairAsync(db));
        }

        // A fresh scope reads from the database rather than from the first context's tracked
        // entities, so this passes only if the repair was saved.
        using (var scope = app.Services.CreateScope())
        {
            var classes = await app.Get<ITeldaRexDbContext>(scope).Accounts.ToDictionaryAsync(a => a.Name, a => a.AssetClass);
            Assert.Equal(AssetClass.Retirement, classes["EPF"]);
            Assert.Equal(AssetClass.Retirement, classes["NPS"]);
            Assert.Equal(AssetClass.Cash, classes["Savings"]);
        }
    }
}
