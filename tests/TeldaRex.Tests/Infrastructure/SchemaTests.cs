/*
 * Checks, against a fresh TestApp database, that no migrations are pending, that a named migration
 * is applied and that the model matches the latest migration. It then saves a household with a
 * member, an account and a transaction and reads them back. The read uses a second DI scope, so
 * the values come from the database and not from the first context's tracked objects.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests.Infrastructure;

public class SchemaTests
{
    [Fact]
    public async Task A_new_database_migrates_and_a_household_round_trips()
    {
        using var app = new TestApp();
        Guid householdId;
        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<TeldaRexDbContext>(scope);
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            Assert.Contains("20261110035523_RebuildLoanBalances", await db.Database.GetAppliedMigrationsAsync());
            // HasPendingModelChanges compares the entity model with the last migration snapshot,
            // so an entity change made without a new migration fails here.
            Assert.False(db.Database.HasPendingModelChanges());

            var household = new Household { Name = "My Household" };
            var member = new Member { HouseholdId = household.Id, DisplayName = "Asha", Relationship = RelationshipType.Self };
            var account = new Account { HouseholdId = household.Id, MemberId = member.Id, Name = "Salary", Type = AccountType.Savings, AssetClass = AssetClass.Cash };
            db.AddRange(household, member, account, new Transaction
            {
                HouseholdId = household.Id, AccountId = account.Id, PostedDate = new DateOnly(2026, 4, 1), Amount = -1250.50m,
                Type = TransactionType.Debit, Description = "Grocer", NormalizedDescriptionHash = "grocer",
            });
            await db.SaveChangesAsync();
            householdId = household.Id;
        }

        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<TeldaRexDbContext>(scope);
            var account = await db.Accounts.SingleAsync(a => a.HouseholdId == householdId);
            Assert.Equal(AccountType.Savings, account.Type);
            Assert.Equal(1, account.Version);
            Assert.NotEqual(default, account.CreatedUtc);
            var txn = await db.Transactions.SingleAsync();
            Assert.Equal(-1250.50m, txn.Amount);
            Assert.Equal("Asha", (await db.Members.SingleAsync()).DisplayName);

            // The edit must raise Version from 1 to 2 on the tracked instance during
            // SaveChangesAsync.
            account.Name = "Salary account";
            await db.SaveChangesAsync();
            Assert.Equal(2, account.Version);
        }
    }
}
