/*
 * Exercises startup through the host's own service composition. It covers signing in on an empty
 * data folder, which migrates the database and creates a household with a Self member, and
 * switching between two signed-in accounts without handing out the wrong access token. It also
 * covers toggling to the demo household and back, and rendering the Home page with bUnit against
 * the same scope, so the dashboard shows the net worth computed by the service.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Components.Pages;
using TeldaRex.App.Services;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Sync;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests.Host;

/// <summary>The jobs of the start, through the host's composition as Login, Settings and the dashboard run them.</summary>
public class StartTests : BunitContext
{
    [Fact]
    public async Task A_new_data_folder_signs_in_migrates_and_creates_the_household_with_its_self_member()
    {
        // An unmigrated, fresh data folder, so the assertions below show that sign-in plus
        // BeginAsync does the whole first start.
        using var app = new TestApp(migrate: false);
        using var scope = app.Services.CreateScope();

        var (user, open) = await app.Get<AccountSwitcher>(scope).SignInAsync(CloudProvider.Microsoft);
        await app.Get<SessionStartup>(scope).BeginAsync(user);

        // The first account on a fresh folder opens in place.
        Assert.Equal(AccountOpen.Here, open);
        Assert.Equal("Local User", app.Get<AuthState>(scope).User?.DisplayName);
        Assert.Equal(SyncPhase.Offline, app.Get<ICloudSyncService>(scope).Status.Phase);
        var db = app.Get<TeldaRexDbContext>(scope);
        // No pending migrations means BeginAsync brought the schema fully up to date.
        Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        var session = app.Get<AppSession>(scope);
        var self = await db.Members.SingleAsync(m => m.HouseholdId == session.HouseholdId);
        // The session's SelfMemberId must point at the one member created, named after the
        // signed-in user.
        Assert.Equal(("Local User", RelationshipType.Self, self.Id), (self.DisplayName, self.Relationship, session.SelfMemberId));
        Assert.True(File.Exists(app.DbPath));
    }

    [Fact]
    public async Task Switching_back_to_the_open_account_hands_out_no_token_of_the_account_added_since()
    {
        // The LocalUser:2 entries describe a second user, so a repeated sign-in adds a different
        // account instead of reopening the first.
        using var app = new TestApp(migrate: false, settings: new Dictionary<string, string?>
        {
            ["CloudDrive:Address"] = "http://127.0.0.1:9/",
            ["LocalUser:2:Name"] = "Ravi Rao", ["LocalUser:2:Email"] = "ravi.rao@teldarex.local",
        });
        using var scope = app.Services.CreateScope();
        var switcher = app.Get<AccountSwitcher>(scope);
        var identity = app.Get<ICloudIdentityService>(scope);
        await switcher.SignInAsync(CloudProvider.Microsoft);
        var first = identity.ActiveAccount!;

        // Adding a second account does not open it here; it reports that a reopen is needed to
        // finish.
        var (_, open) = await switcher.SignInAsync(CloudProvider.Microsoft);
        var addedToken = await identity.GetAccessTokenAsync();
        Assert.Equal(AccountOpen.ReopenToFinish, open);
        Assert.NotNull(addedToken);

        // Back on the first account, the token must not be the one issued for the account added
        // since.
        Assert.Equal(AccountOpen.Here, await switcher.SwitchToAsync(first));
        Assert.NotEqual(addedToken, await identity.GetAccessTokenAsync());
    }

    [Fact]
    public async Task The_demo_switch_fills_the_demo_household_and_switches_back()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var bootstrapper = app.Get<StartupBootstrapper>(scope);
        var session = app.Get<AppSession>(scope);
        await bootstrapper.InitializeAsync();

        // The demo switch fills a separate household with data; the next lines check it has
        // accounts and a positive net worth.
        await bootstrapper.SetModeAsync(DataMode.Demo);

        Assert.Equal((DataMode.Demo, "Demo Household"), (session.Mode, session.HouseholdName));
        // The demo household is distinct, so the real household's data is never mixed with demo
        // data.
        Assert.NotEqual(session.RealHouseholdId, session.HouseholdId);
        Assert.True((await app.Get<NetWorthService>(scope).GetSummaryAsync(session.HouseholdId)).Total > 0);
        Assert.True(await app.Get<TeldaRexDbContext>(scope).Accounts.CountAsync(a => a.HouseholdId == session.HouseholdId) > 0);

        await bootstrapper.SetModeAsync(DataMode.Actual);
        // Switching back must restore the real household id, not leave the demo one in the
        // session.
        Assert.Equal((DataMode.Actual, session.RealHouseholdId), (session.Mode, session.HouseholdId));
    }

    [Fact]
    public async Task The_dashboard_shows_the_households_net_worth()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var bootstrapper = app.Get<StartupBootstrapper>(scope);
        await bootstrapper.InitializeAsync();
        await bootstrapper.SetModeAsync(DataMode.Demo);
        var worth = (await app.Get<NetWorthService>(scope).GetSummaryAsync(app.Get<AppSession>(scope).HouseholdId)).Total;
        // bUnit falls back to this scope for services it lacks, so Home sees the same session and
        // demo data as the service call above.
        Services.AddFallbackServiceProvider(scope.ServiceProvider);
        // Loose mode returns defaults for JavaScript calls the test did not set up, instead of
        // throwing.
        JSInterop.Mode = JSRuntimeMode.Loose;

        var cut = Render<Home>();

        // Home loads its figures asynchronously, so the assertion is retried for up to ten seconds
        // until the hero figure shows the same total, formatted by Money.Inr0.
        cut.WaitForAssertion(() => Assert.Equal(Money.Inr0(worth), cut.Find(".nw-hero__figure").TextContent), TimeSpan.FromSeconds(10));
    }
}
