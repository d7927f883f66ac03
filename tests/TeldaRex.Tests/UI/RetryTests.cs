/*
 * Each test composes the real program over a temporary data folder through StartAsync, sometimes
 * swapping one service for a stub that throws, then renders a component with bUnit and drives it
 * through a failure and a second attempt. The caller disposes the app and scope through using
 * declarations. Outcomes are checked in the database, in the stub's call count or in the rendered
 * markup.
 */
using Bunit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests.UI;

/// <summary>What a screen does when a save or read fails partway and the user tries again.</summary>
public class RetryTests : BunitContext
{
    /// <summary>
    /// Every CommitAsync counts the call and then throws, so the review screen shows the message
    /// and the test can count attempts. AddTradeAsync isn't expected to be reached.
    /// </summary>
    private sealed class RefusingEquityCommit : IEquityCommitService
    {
        /// <summary>
        /// Registered as scoped, so the component and the test resolve the same instance from the
        /// one scope and see the same count.
        /// </summary>
        public int Calls;

        public Task<EquityCommitReport> CommitAsync(Guid householdId, Guid accountId, ExtractedPortfolioStatement statement,
            CancellationToken ct = default, Guid? importId = null)
        {
            Calls++;
            throw new InvalidOperationException("The trades could not be saved.");
        }

        public Task<Guid> AddTradeAsync(Guid householdId, Guid accountId, string symbol, string name, string? isin, string currency,
            DateOnly tradeDate, TradeType type, decimal quantity, decimal price, decimal fees, decimal? fxRateToInr,
            SecurityKind kind = SecurityKind.Equity, CancellationToken ct = default, string? closesLotId = null,
            LotRelief relief = LotRelief.Fifo, string? note = null) => throw new NotSupportedException();
    }

    /// <summary>
    /// IngestAsync always throws, and its message is what the import screen must show.
    /// </summary>
    private sealed class FailingIngestion : IStatementIngestionService
    {
        public Task<IngestionResult> IngestAsync(IngestFile file, PasswordInput passwordInput, Guid householdId,
            string? explicitPassword = null, IReadOnlyList<string>? knownPasswords = null, CancellationToken ct = default)
            => throw new IOException("The file could not be read.");

        public Task<SplitIngestionResult> IngestSplitAsync(IngestFile file, Guid householdId, string? explicitPassword = null,
            IReadOnlyList<string>? knownPasswords = null, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// The bootstrapper runs before anything renders, and the fallback provider makes components
    /// resolve program services from the same scope the test later reads. Loose JS mode makes
    /// interop calls return defaults instead of failing.
    /// </summary>
    private async Task<(TestApp App, IServiceScope Scope, Guid Household)> StartAsync(Action<IServiceCollection>? configure = null)
    {
        var app = new TestApp(configure);
        var scope = app.Services.CreateScope();
        await app.Get<StartupBootstrapper>(scope).InitializeAsync();
        Services.AddFallbackServiceProvider(scope.ServiceProvider);
        JSInterop.Mode = JSRuntimeMode.Loose;
        return (app, scope, app.Get<AppSession>(scope).HouseholdId);
    }

    /// <summary>
    /// Components save and load asynchronously, so each WaitForAssertion retries for up to ten
    /// seconds.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Row picks the table row, and selector plus index pick the control in it. Below, number input
    /// 0 is the amount and 1 is the grams.
    /// </summary>
    private static void Set(IRenderedComponent<AddTransactionPanel> cut, int row, string selector, int index, object value) =>
        cut.FindAll(".add-table tbody tr")[row].QuerySelectorAll(selector)[index].Change(value);

    [Fact]
    public async Task Saving_again_after_a_failed_row_sends_only_the_rows_not_yet_saved()
    {
        var (app, scope, household) = await StartAsync();
        using var _ = app;
        using var __ = scope;
        var accounts = app.Get<IAccountService>(scope);
        var gold = await accounts.CreateAsync(household, "SafeGold", AccountType.DigitalMetal, AssetClass.DigitalGold, null, null);
        var list = (await accounts.ListAsync(household)).ToList();
        var cut = Render<AddTransactionPanel>(ps => ps
            .Add(p => p.StartMode, "metal")
            .Add(p => p.Accounts, list)
            .Add(p => p.ManualAssets, [])
            .Add(p => p.Categories, []));
        // The hint appears once the panel's first load finishes. The click then adds the second
        // row the loop fills.
        cut.WaitForAssertion(() => Assert.Contains("Today:", cut.Find(".add-hint").TextContent), Wait);
        cut.Find(".add-actions .btn").Click();
        foreach (var (row, side, amount, grams) in new[] { (0, "Buy", "5000", "0.5"), (1, "Sell", "90000", "9") })
        {
            Set(cut, row, "select", 0, gold.ToString());
            Set(cut, row, "select", 1, side);
            Set(cut, row, "input[type=number]", 0, amount);
            Set(cut, row, "input[type=number]", 1, grams);
        }

        cut.Find(".btn--accent").Click();
        // The buy of 0.5 g can't cover the 9 g sell, so only the sell is refused.
        cut.WaitForAssertion(() => Assert.Contains("less than the 9 g being sold", cut.Find(".add-error").TextContent), Wait);
        // The sell row is addressed as the last row rather than row 1, since a partial save may
        // change how many rows remain.
        var sell = cut.FindAll(".add-table tbody tr").Count - 1;
        Set(cut, sell, "input[type=number]", 0, "1000");
        Set(cut, sell, "input[type=number]", 1, "0.1");
        cut.Find(".btn--accent").Click();

        var db = app.Get<TeldaRexDbContext>(scope);
        // Two rows means the first save's buy plus the corrected sell. A buy sent again would make
        // three.
        cut.WaitForAssertion(() => Assert.Equal(2, db.SecurityTransactions.AsNoTracking().Count(t => t.AccountId == gold)), Wait);
        Assert.Equal([TradeType.Buy, TradeType.Sell],
            db.SecurityTransactions.AsNoTracking().Where(t => t.AccountId == gold).Select(t => t.Type).OrderBy(t => t).ToList());
    }

    [Fact]
    public async Task Committing_trades_again_after_a_failure_saves_into_the_account_made_the_first_time()
    {
        // The stub replaces the program's commit service because configure runs after the
        // program's registrations.
        var (app, scope, household) = await StartAsync(s => s.AddScoped<IEquityCommitService, RefusingEquityCommit>());
        using var _ = app;
        using var __ = scope;
        var cut = Render<EquityReview>(ps => ps
            .Add(p => p.ImportId, Guid.NewGuid())
            .Add(p => p.Portfolio, new ExtractedPortfolioStatement { BrokerName = "Vested", StatementCurrency = "USD" }));
        // The commit button starts disabled until the review finishes loading, so clicking earlier
        // would do nothing.
        cut.WaitForAssertion(() => Assert.False(cut.Find(".review__actions .btn--accent").HasAttribute("disabled")), Wait);

        cut.Find(".review__actions .btn--accent").Click();
        cut.WaitForAssertion(() => Assert.Equal("The trades could not be saved.", cut.Find(".review__error").TextContent), Wait);
        cut.Find(".review__actions .btn--accent").Click();
        // A count of 2 shows that the retry reached the service again.
        cut.WaitForAssertion(() => Assert.Equal(2, ((RefusingEquityCommit)app.Get<IEquityCommitService>(scope)).Calls), Wait);

        // A single "Vested" account means the retry reused the account made on the first attempt
        // instead of creating another.
        Assert.Equal(1, app.Get<TeldaRexDbContext>(scope).Accounts.AsNoTracking().Count(a => a.HouseholdId == household && a.Name == "Vested"));
    }

    [Fact]
    public async Task A_read_that_fails_goes_back_to_the_file_choice_and_shows_why()
    {
        var (app, scope, _) = await StartAsync(s => s.AddScoped<IStatementIngestionService, FailingIngestion>());
        using var __ = app;
        using var ___ = scope;
        // The handoff hands ImportFlow a file, so it starts reading as soon as it renders.
        app.Get<ImportHandoff>(scope).Set(new IngestFile("april.pdf", [1, 2, 3]));

        var cut = Render<ImportFlow>();

        cut.WaitForAssertion(() => Assert.Equal("The file could not be read.", cut.Find(".import-error").TextContent), Wait);
        // No disabled accent button in the drop zone means the file choice can be used again.
        Assert.Empty(cut.FindAll(".imp-drop .btn--accent[disabled]"));
    }
}
