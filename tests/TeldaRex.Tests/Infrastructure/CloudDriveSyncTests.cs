/*
 * Runs two instances of the program's service container against a cloud drive server that stores
 * its blobs in a temp folder and is hosted in-process on a loopback address. Each test starts the
 * server and points the app at it by setting CloudDrive:Address to the URL the server actually
 * bound. The first test pushes from one app and pulls into a second, then checks ETag-guarded
 * uploads. The second test opens the pushed database file directly with SQLite to see which
 * household data was sent.
 */
extern alias CloudDrive;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Services;
using TeldaRex.Application.Demo;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Sync;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;
using CloudDrive::TeldaRex.CloudDrive;

namespace TeldaRex.Tests.Infrastructure;

/// <summary>
/// Sync through the program's CloudSyncService and OneDriveSyncStore (the host's CloudDrive:Address)
/// against the cloud drive stand-in, started in-process on a free loopback port.
/// </summary>
public sealed class CloudDriveSyncTests
{
    [Fact]
    public async Task A_push_from_one_folder_is_what_a_startup_pull_into_another_sees_and_a_stale_if_match_conflicts()
    {
        var folder = Directory.CreateTempSubdirectory("teldarex-drive-").FullName;
        // Port 0 lets the OS choose a free port, which is why the address is read back from
        // drive.Urls after StartAsync.
        await using var drive = CloudDriveServer.Build(["--urls", "http://127.0.0.1:0", "--data", folder, "--Logging:LogLevel:Default=Warning"]);
        await drive.StartAsync();
        var settings = new Dictionary<string, string?> { ["CloudDrive:Address"] = drive.Urls.Single() };

        string[] pushed;
        using (var a = new TestApp(settings: settings))
        using (var scope = a.Services.CreateScope())
        {
            var user = await a.Get<ICloudIdentityService>(scope).SignInInteractiveAsync(CloudProvider.Microsoft);
            // Sign-in must come first because InitializeAsync takes the signed-in user.
            // SingleAsync below relies on the bootstrap leaving exactly one household.
            await a.Get<StartupBootstrapper>(scope).InitializeAsync(user);
            var db = a.Get<TeldaRexDbContext>(scope);
            db.Accounts.Add(new Account { HouseholdId = (await db.Households.SingleAsync()).Id, Name = "Wallet", Type = AccountType.Cash, AssetClass = AssetClass.Cash });
            await db.SaveChangesAsync();
            var sync = a.Get<ICloudSyncService>(scope);
            await sync.PushAsync(SyncScope.Real);
            // Phase is checked as soon as PushAsync returns, so the push must be complete by the
            // time the await finishes.
            Assert.Equal(SyncPhase.Synced, sync.Status.Phase);
            // The rows are captured inside the scope, while the context is still alive, for
            // comparison with the second app.
            pushed = await RowsAsync(db);
        }

        // The second app shares only the drive settings with the first, so the rows it shows after
        // the pull must have come through the drive.
        using (var b = new TestApp(migrate: false, settings: settings))
        using (var scope = b.Services.CreateScope())
        {
            await b.Get<ICloudIdentityService>(scope).SignInInteractiveAsync(CloudProvider.Microsoft);
            // No InitializeAsync is called here; the startup pull alone must report Pulled.
            Assert.Equal(StartupPull.Pulled, await b.Get<ICloudSyncService>(scope).PullRealOnStartupAsync());
            Assert.Equal(pushed, await RowsAsync(b.Get<TeldaRexDbContext>(scope)));

            var store = b.Get<ICloudSyncStore>(scope);
            var stale = (await store.GetInfoAsync(SyncBlobs.RealDb)).ETag;
            // The first upload with the current ETag succeeds and gives the blob a new ETag.
            // Reusing the old value on the next upload is therefore stale and raises
            // SyncConflictException.
            await store.UploadAsync(SyncBlobs.RealDb, b.DbPath, stale);
            await Assert.ThrowsAsync<SyncConflictException>(() => store.UploadAsync(SyncBlobs.RealDb, b.DbPath, stale));
        }
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task A_push_with_the_demo_household_in_the_file_sends_the_real_household_only()
    {
        var folder = Directory.CreateTempSubdirectory("teldarex-drive-").FullName;
        await using var drive = CloudDriveServer.Build(["--urls", "http://127.0.0.1:0", "--data", folder, "--Logging:LogLevel:Default=Warning"]);
        await drive.StartAsync();
        using (var app = new TestApp(settings: new Dictionary<string, string?> { ["CloudDrive:Address"] = drive.Urls.Single() }))
        using (var scope = app.Services.CreateScope())
        {
            var user = await app.Get<ICloudIdentityService>(scope).SignInInteractiveAsync(CloudProvider.Microsoft);
            await app.Get<StartupBootstrapper>(scope).InitializeAsync(user);
            // The demo household is added to the same database file before the push, so the push
            // has to leave it out.
            await app.Get<IDemoDataService>(scope).EnsureDemoHouseholdAsync();
            var sync = app.Get<ICloudSyncService>(scope);
            await sync.PushAsync(SyncScope.Real);
            Assert.Equal(SyncPhase.Synced, sync.Status.Phase);

            var copy = Path.Combine(app.Folder, "drive-copy.db");
            await app.Get<ICloudSyncStore>(scope).DownloadAsync(SyncBlobs.RealDb, copy);
            // Pooling=False keeps a pooled handle from holding the copied file open after the
            // connection is disposed.
            using var db = new SqliteConnection($"Data Source={copy};Pooling=False");
            db.Open();
            using var cmd = db.CreateCommand();
            // The demo's tax returns carry deduction lines, which have no household of their own.
            cmd.CommandText = "SELECT (SELECT group_concat(Name) FROM Households) || ' ' || (SELECT count(*) FROM TaxDeductionLines)";
            // A single string checks both facts: the only household name, and a deduction line
            // count of zero.
            Assert.Equal("My Household 0", cmd.ExecuteScalar());
        }
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Member and account rows, each formatted as "Id Name" and ordered by Id, so the two databases
    /// compare as plain string arrays in a fixed order.
    /// </summary>
    private static async Task<string[]> RowsAsync(TeldaRexDbContext db) =>
    [
        .. await db.Members.OrderBy(m => m.Id).Select(m => m.Id + " " + m.DisplayName).ToListAsync(),
        .. await db.Accounts.OrderBy(a => a.Id).Select(a => a.Id + " " + a.Name).ToListAsync(),
    ];
}
