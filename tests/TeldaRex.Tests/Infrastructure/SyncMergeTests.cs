/*
 * Exercises the three-way merge in SqliteDatabaseSnapshot between a local database, a saved sync
 * base and a cloud copy that has moved on from that base. The order of steps matters. The base is
 * exported and saved before either side changes. The cloud copy then gets a member rename, a
 * transaction delete and a new account, and the local side gets an account of its own. After
 * MergeRealAsync, the local database must hold both new accounts, the cloud rename and the cloud
 * delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Sync;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure;
using TeldaRex.Infrastructure.Persistence;
using TeldaRex.Infrastructure.Sync;

namespace TeldaRex.Tests.Infrastructure;

public class SyncMergeTests
{
    [Fact]
    public async Task Three_way_merge_takes_the_cloud_edits_and_keeps_the_local_ones()
    {
        using var app = new TestApp();
        // A separate provider over the same DbPath registers only the maintenance services and the
        // snapshot, so snapshot calls work on the TestApp's database file.
        using var sync = new ServiceCollection().AddDatabaseMaintenance(app.DbPath)
            .AddSingleton<ILocalDatabaseSnapshot, SqliteDatabaseSnapshot>().BuildServiceProvider();
        var snapshot = sync.GetRequiredService<ILocalDatabaseSnapshot>();

        var household = new Household { Name = "My Household" };
        var member = new Member { HouseholdId = household.Id, DisplayName = "Asha", Relationship = RelationshipType.Self };
        var wallet = new Account { HouseholdId = household.Id, Name = "Wallet", Type = AccountType.Cash, AssetClass = AssetClass.Cash };
        var coffee = new Transaction { HouseholdId = household.Id, AccountId = wallet.Id, PostedDate = new DateOnly(2026, 5, 1), Amount = -200m,
            Type = TransactionType.Debit, Description = "Coffee", NormalizedDescriptionHash = "coffee" };
        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<TeldaRexDbContext>(scope);
            db.AddRange(household, member, wallet, coffee);
            await db.SaveChangesAsync();
        }

        // The cloud copy as last synced is the base; the cloud then moves on from it.
        var basePath = Path.Combine(app.Folder, "cloud-base.db");
        var remotePath = Path.Combine(app.Folder, "cloud.db");
        await snapshot.ExportAsync(SyncScope.Real, basePath);
        await snapshot.SaveSyncBaseAsync(basePath);
        File.Copy(basePath, remotePath);
        // Pooling=False lets the connection release the file when the context is disposed, before
        // the merge reads it.
        await using (var remote = new TeldaRexDbContext(new DbContextOptionsBuilder<TeldaRexDbContext>().UseSqlite($"Data Source={remotePath};Pooling=False").Options))
        {
            var m = await remote.Members.SingleAsync();
            m.DisplayName = "Asha R";
            // The rename also advances ModifiedUtc and Version, so the cloud row differs from the
            // base in those columns as well as in the name.
            m.ModifiedUtc = DateTimeOffset.UtcNow.AddMinutes(1);
            m.Version++;
            remote.Transactions.Remove(await remote.Transactions.SingleAsync());
            remote.Accounts.Add(new Account { HouseholdId = household.Id, Name = "Cloud savings", Type = AccountType.Savings, AssetClass = AssetClass.Cash,
                CreatedUtc = DateTimeOffset.UtcNow, ModifiedUtc = DateTimeOffset.UtcNow, Version = 1 });
            await remote.SaveChangesAsync();
        }

        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<TeldaRexDbContext>(scope);
            // This account is added after the base was saved, so it exists only locally and has to
            // survive the merge.
            db.Accounts.Add(new Account { HouseholdId = household.Id, Name = "Local card", Type = AccountType.CreditCard, AssetClass = AssetClass.Liability });
            await db.SaveChangesAsync();
        }

        var result = await snapshot.MergeRealAsync(remotePath);

        Assert.True(result.HadBase);
        Assert.True(result.ChangedAnything);
        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<TeldaRexDbContext>(scope);
            Assert.Equal("Asha R", (await db.Members.SingleAsync()).DisplayName);
            // Wallet comes from the base, Cloud savings from the cloud copy and Local card from
            // the local side. Ordering by name keeps the check independent of row order.
            Assert.Equal(["Cloud savings", "Local card", "Wallet"], await db.Accounts.OrderBy(a => a.Name).Select(a => a.Name).ToListAsync());
            Assert.Empty(await db.Transactions.ToListAsync());
        }
    }
}
