using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Application.StockPlans;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Tests.Application;

public class StockGrantServiceTests
{
    [Fact]
    public async Task Only_vests_dated_up_to_today_are_due()
    {
        using var app = new TestApp();
        using var scope = app.Services.CreateScope();
        var household = new Household { Name = "H" };
        app.Get<ITeldaRexDbContext>(scope).Households.Add(household);
        await app.Get<ITeldaRexDbContext>(scope).SaveChangesAsync();
        var grants = app.Get<IStockGrantService>(scope);

        await grants.SaveAsync(household.Id, new GrantDraft(null, null, null, "ACME", "Acme", "G-1",
            new(2025, 12, 1), null, 20m, "USD", null,
            [new VestDraft(null, new(2026, 12, 1), 10m), new VestDraft(null, new(2027, 6, 1), 10m)]));

        var vests = Assert.Single(await grants.ListAsync(household.Id, new DateOnly(2026, 12, 14))).Vests;
        Assert.Equal(new[] { true, false }, vests.Select(v => v.IsDue));
    }

    [Fact]
    public async Task A_vest_counts_as_money_paid_in_at_its_price_and_rate_in_the_return()
    {
        // No Price API answers here, even when the stand-in runs on its usual port.
        using var app = new TestApp(settings: new Dictionary<string, string?> { ["PriceApi:Local"] = "http://127.0.0.1:1/" });
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var household = new Household { Name = "H" };
        var rsu = new Account { HouseholdId = household.Id, Name = "Contoso RSU", Type = AccountType.RsuAccount, AssetClass = AssetClass.EquityInternational };
        db.Households.Add(household);
        db.Accounts.Add(rsu);
        await db.SaveChangesAsync();
        var trades = app.Get<IEquityCommitService>(scope);
        var vestDay = DateOnly.FromDateTime(DateTime.Today).AddYears(-1);

        // As Quick add records a buy on a stock plan account, then the shares sold to cover the tax.
        await trades.AddTradeAsync(household.Id, rsu.Id, "CTSO", "Contoso", null, "USD", vestDay,
            StockPlanLots.AcquisitionFor(rsu.Type), 10m, 100m, 0, 80m);
        await trades.AddTradeAsync(household.Id, rsu.Id, "CTSO", "Contoso", null, "USD", vestDay,
            TradeType.Sell, 4m, 100m, 0, 80m);

        // So no quote or live rate: the six kept shares are worth what they cost on the vest day.
        var summary = await app.Get<PortfolioAnalyticsService>(scope).GetSummaryAsync(household.Id);
        Assert.Equal(48_000m, summary.Invested);
        Assert.InRange(summary.Xirr!.Value, -0.001, 0.001);
    }
}
