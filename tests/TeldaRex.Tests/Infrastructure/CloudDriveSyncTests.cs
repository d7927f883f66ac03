extern alias CloudDrive;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Services;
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
        await using var drive = CloudDriveServer.Build(["--urls", "http://127.0.0.1:0", "--data", folder, "--Logging:LogLevel:Default=Warning"]);
        await drive.StartAsync();
        var settings = new Dictionary<string, string?> { ["CloudDrive:Address"] = drive.Urls.Single() };

        string[] pushed;
        using (var a = new TestApp(settings: settings))
        using (var scope = a.Services.CreateScope())
        {
            var user = await a.Get<ICloudIdentityService>(scope).SignInInteractiveAsync(CloudProvider.Microsoft);
            await a.Get<StartupBootstrapper>(scope).InitializeAsync(user);
            var db = a.Get<TeldaRexDbContext>(scope);
            db.Accounts.Add(new Account { HouseholdId = (await db.Households.SingleAsync()).Id, Name = "Wallet", Type = AccountType.Cash, AssetClass = AssetClass.Cash });
            await db.SaveChangesAsync();
            var sync = a.Get<ICloudSyncService>(scope);
            await sync.PushAsync(SyncScope.Real);
            Assert.Equal(SyncPhase.Synced, sync.Status.Phase);
            pushed = await RowsAsync(db);
        }

        using (var b = new TestApp(migrate: false, settings: settings))
        using (var scope = b.Services.CreateScope())
        {
            await b.Get<ICloudIdentityService>(scope).SignInInteractiveAsync(CloudProvider.Microsoft);
            Assert.Equal(StartupPull.Pulled, await b.Get<ICloudSyncService>(scope).PullRealOnStartupAsync());
            Assert.Equal(pushed, await RowsAsync(b.Get<TeldaRexDbContext>(scope)));

            var store = b.Get<ICloudSyncStore>(scope);
            var stale = (await store.GetInfoAsync(SyncBlobs.RealDb)).ETag;
            await store.UploadAsync(SyncBlobs.RealDb, b.DbPath, stale);
            await Assert.ThrowsAsync<SyncConflictException>(() => store.UploadAsync(SyncBlobs.RealDb, b.DbPath, stale));
        }
        Directory.Delete(folder, recursive: true);
    }

    private static async Task<string[]> RowsAsync(TeldaRexDbContext db) =>
    [
        .. await db.Members.OrderBy(m => m.Id).Select(m => m.Id + " " + m.DisplayName).ToListAsync(),
        .. await db.Accounts.OrderBy(a => a.Id).Select(a => a.Id + " " + a.Name).ToListAsync(),
    ];
}
