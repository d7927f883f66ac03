/*
 * Brings the database up to date at startup and decides which household the app session shows.
 * InitializeAsync takes a backup when needed and then migrates. It runs repair passes, some only
 * on the start that applied their migration. If no real household exists, it creates one with a
 * Self member and the default categories. It then seeds institutions and fills the AppSession. The
 * remembered data mode goes through ApplyModeAsync, which SetModeAsync also uses when the user
 * switches. Both methods end by signalling the reminder replanner, if one was supplied.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Demo;
using TeldaRex.Application.Metals;
using TeldaRex.Application.Maintenance;
using TeldaRex.Application.Notifications;
using TeldaRex.Application.StockPlans;
using TeldaRex.Application.Transactions;
using TeldaRex.Application.Categorization;
using TeldaRex.Infrastructure.Persistence;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Services;

/// <summary>Startup housekeeping: migrate the database, repair stored data, and open the household.</summary>
public sealed class StartupBootstrapper(
    TeldaRexDbContext db,
    IDemoDataService demoData,
    AppSession session,
    IReminderReplanSignal? replan = null,
    IDatabaseMaintenanceService? maintenance = null)
{
    /// <summary>
    /// This is the name written for the Self member when sign-in gives no name.
    /// NameSelfFromSignInAsync overwrites a member only while its name still equals this exact
    /// string.
    /// </summary>
    private const string PlaceholderSelfName = "Me";

    /// <summary>Remembers whether the app opens on the real household or the demo.</summary>
    private static string DataModeKey => AccountScope.PreferencePrefix + "teldarex.data-mode";

    /// <summary>The migrations that rewrite stored values rather than add structure; a backup is taken
    /// before any of them runs on an existing database.</summary>
    public static readonly IReadOnlySet<string> RewritingMigrations = new HashSet<string>
    {
        "20261109092738_RepairMetalSnapshots",
        "20261109133934_RebuildEntryBalances",
        "20261110035523_RebuildLoanBalances",
    };

    private async Task<IReadOnlySet<string>> BackUpBeforeRewritingAsync(CancellationToken ct)
    {
        // The pending set must be read before MigrateAsync, which empties it. It is returned so
        // that InitializeAsync can choose which repairs follow the migration.
        var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToHashSet();
        // A backup needs three things: a maintenance service, at least one pending rewriting
        // migration, and existing migration history. For example, if only RebuildLoanBalances is
        // pending on a database with applied migrations, a backup runs. A brand-new database never
        // triggers one.
        if (maintenance is not null && pending.Any(RewritingMigrations.Contains) && (await db.Database.GetAppliedMigrationsAsync(ct)).Any())
            await maintenance.BackupAsync(BackupTrigger.BeforeUpgrade, ct);
        return pending;
    }

    public async Task InitializeAsync(AppUser? user = null, CancellationToken ct = default)
    {
        var pending = await BackUpBeforeRewritingAsync(ct);
        // Applies every pending migration, including any that rewrite values.
        await db.Database.MigrateAsync(ct);
        // The snapshot rebuild runs only on the start that applied its migration, not on every
        // launch.
        if (pending.Contains("20261109092738_RepairMetalSnapshots"))
            await MetalSnapshots.RebuildAllAsync(db, ct);
        // These three passes run on every start. The merchant key backfill finds nothing to do
        // once every row has a key.
        await BackfillMerchantKeysAsync(ct);
        await StockPlanLots.BackfillAsync(db, ct);
        await AccountClassRules.RepairAsync(db, ct);
        // Either balance migration triggers a single rebuild of all entry balances.
        if (pending.Contains("20261109133934_RebuildEntryBalances") || pending.Contains("20261110035523_RebuildLoanBalances"))
            await EntryBalances.RebuildAllAsync(db, ct);
        // Matching on the name keeps the demo household from being taken as the real one.
        var household = await db.Households.FirstOrDefaultAsync(h => h.Name != "Demo Household", ct);
        if (household is null)
        {
            household = new Household { Name = "My Household", BaseCurrency = "INR" };
            db.Households.Add(household);
            db.Members.Add(new Member
            {
                HouseholdId = household.Id,
                DisplayName = AppUserNaming.PreferredName(user) ?? PlaceholderSelfName,
                Relationship = RelationshipType.Self
            });
            // The household and member are saved before the category seeding, which receives only
            // the household id.
            await db.SaveChangesAsync(ct);
            // The standard tree comes first, before a policy, loan or bill can add a category of its own.
            await new TransactionService(db).EnsureDefaultCategoriesAsync(household.Id, ct);
        }
        // This runs for existing households too, so a later sign-in can still replace the
        // placeholder name.
        await NameSelfFromSignInAsync(household.Id, user, ct);
        await SeedInstitutionsAsync(ct);

        // RealHouseholdId is set before ApplyModeAsync, which falls back to it when no household
        // row is passed.
        session.RealHouseholdId = household.Id;
        var self = await db.Members.Where(m => m.HouseholdId == household.Id && m.Relationship == RelationshipType.Self)
            .Select(m => new { m.Id, m.DisplayName }).FirstOrDefaultAsync(ct);
        session.SelfMemberId = self?.Id;
        // A blank or missing self name leaves the previous Greeting untouched.
        if (!string.IsNullOrWhiteSpace(self?.DisplayName))
            session.Greeting = (household.Id, self.DisplayName);
        // A stored value other than "Demo", or no value at all, opens the real household.
        var mode = PreferenceStore.Get<string>(DataModeKey, DataMode.Actual.ToString()) == DataMode.Demo.ToString()
            ? DataMode.Demo : DataMode.Actual;
        await ApplyModeAsync(mode, household, ct);
        // The replanner is told only after the session points at the chosen household.
        replan?.NotifyChanged();
    }

    /// <summary>Switches between the real household and the demo, and remembers the choice.</summary>
    public async Task SetModeAsync(DataMode mode, CancellationToken ct = default)
    {
        // If no row matches, household is null and ApplyModeAsync falls back to the session's own
        // id and the default name.
        var household = await db.Households.FirstOrDefaultAsync(h => h.Id == session.RealHouseholdId, ct);
        await ApplyModeAsync(mode, household, ct);
        // The choice is stored only after it has been applied. If creating the demo household
        // throws, the old mode stays remembered.
        PreferenceStore.Set(DataModeKey, mode.ToString());

        replan?.NotifyChanged();
    }

    private async Task ApplyModeAsync(DataMode mode, Household? realHousehold, CancellationToken ct)
    {
        // Mode is set first, then the household fields that match it.
        session.Mode = mode;
        if (mode == DataMode.Demo)
        {
            // Each switch to demo calls the demo service for the household id, rather than caching
            // it in this class.
            session.HouseholdId = await demoData.EnsureDemoHouseholdAsync(ct);
            session.HouseholdName = "Demo Household";
        }
        else
        {
            // Uses the fallbacks when the real household row was not found.
            session.HouseholdId = realHousehold?.Id ?? session.RealHouseholdId;
            session.HouseholdName = realHousehold?.Name ?? "My Household";
        }
    }

    /// <remarks>Fills <see cref="Transaction.MerchantKey"/> for rows that lack one, in batches. A no-op once
    /// every row has one.</remarks>
    private async Task BackfillMerchantKeysAsync(CancellationToken ct)
    {
        // Each batch is saved before the next query, so rows just filled drop out of the null
        // filter.
        while (true)
        {
            // Batches of 500 keep each load and save bounded on large tables.
            var batch = await db.Transactions.Where(t => t.MerchantKey == null).Take(500).ToListAsync(ct);
            if (batch.Count == 0) return;
            foreach (var transaction in batch) transaction.MerchantKey = MerchantKey.From(transaction.Description);
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Adds every built-in institution the database does not have yet, so one added in a later version
    /// also reaches an existing install. Nothing is removed here.
    /// </summary>
    private async Task SeedInstitutionsAsync(CancellationToken ct)
    {
        // Entries are matched on Code alone. A changed display name here does not update a row
        // that already exists.
        var seed = new (string Code, string DisplayName, InstitutionKind Kind)[]
        {
            // Banks and card issuers.
            ("ICICI_BANK", "ICICI Bank", InstitutionKind.Bank),
            ("HDFC_BANK", "HDFC Bank", InstitutionKind.Bank),
            ("AXIS_BANK", "Axis Bank", InstitutionKind.Bank),
            ("SBI_CARD", "SBI Card", InstitutionKind.CardIssuer),
            // Insurers.
            ("LIC", "LIC", InstitutionKind.Insurer),
            ("HDFC_LIFE", "HDFC Life", InstitutionKind.Insurer),
            ("ICICI_PRU_LIFE", "ICICI Prudential Life", InstitutionKind.Insurer),
            ("SBI_LIFE", "SBI Life", InstitutionKind.Insurer),
            ("AXIS_MAX_LIFE", "Axis Max Life", InstitutionKind.Insurer),
            ("BAJAJ_ALLIANZ_LIFE", "Bajaj Allianz Life", InstitutionKind.Insurer),
            ("TATA_AIA", "Tata AIA Life", InstitutionKind.Insurer),
            ("KOTAK_LIFE", "Kotak Life", InstitutionKind.Insurer),
            ("PNB_METLIFE", "PNB MetLife", InstitutionKind.Insurer),
            ("ABSLI", "Aditya Birla Sun Life Insurance", InstitutionKind.Insurer),
            ("STAR_HEALTH", "Star Health", InstitutionKind.Insurer),
            ("NIVA_BUPA", "Niva Bupa", InstitutionKind.Insurer),
            ("CARE_HEALTH", "Care Health", InstitutionKind.Insurer),
            ("ABHI", "Aditya Birla Health", InstitutionKind.Insurer),
            ("MANIPAL_CIGNA", "ManipalCigna", InstitutionKind.Insurer),
            ("HDFC_ERGO", "HDFC ERGO", InstitutionKind.Insurer),
            ("ICICI_LOMBARD", "ICICI Lombard", InstitutionKind.Insurer),
            ("BAJAJ_ALLIANZ_GENERAL", "Bajaj Allianz General", InstitutionKind.Insurer),
            ("TATA_AIG", "Tata AIG", InstitutionKind.Insurer),
            ("NEW_INDIA", "New India Assurance", InstitutionKind.Insurer),
            ("NATIONAL_INSURANCE", "National Insurance", InstitutionKind.Insurer),
            ("ORIENTAL", "Oriental Insurance", InstitutionKind.Insurer),
            ("UNITED_INDIA", "United India Insurance", InstitutionKind.Insurer),
            ("SBI_GENERAL", "SBI General", InstitutionKind.Insurer),
            ("GO_DIGIT", "Go Digit", InstitutionKind.Insurer),
            ("ACKO", "Acko", InstitutionKind.Insurer),
            ("RELIANCE_GENERAL", "Reliance General", InstitutionKind.Insurer),
        };

        // Loads every stored code once and checks the seed list against it in memory.
        var existing = await db.Institutions.Select(i => i.Code).ToListAsync(ct);
        var missing = seed.Where(s => !existing.Contains(s.Code)).Select(s => new Institution
        {
            Code = s.Code,
            DisplayName = s.DisplayName,
            Country = "IN",
            Kind = s.Kind
        });
        // The added rows are tagged with the country code "IN". When nothing is missing, the range
        // is empty and the save writes nothing.
        db.Institutions.AddRange(missing);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Adopts the name the user signed in with as their own member name, but only when that is still the
    /// placeholder the seed wrote. A name anyone typed is never replaced.
    /// </summary>
    private async Task NameSelfFromSignInAsync(Guid householdId, AppUser? user, CancellationToken ct)
    {
        // Leaves the member as it is when the sign-in gives no preferred name.
        if (AppUserNaming.PreferredName(user) is not { } name) return;
        var self = await db.Members.FirstOrDefaultAsync(
            m => m.HouseholdId == householdId && m.Relationship == RelationshipType.Self, ct);
        // Stops when there is no Self member, or when someone has already changed the name away
        // from the placeholder.
        if (self is null || self.DisplayName != PlaceholderSelfName) return;

        self.DisplayName = name;
        await db.SaveChangesAsync(ct);
    }
}
