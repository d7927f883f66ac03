using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Common;
using TeldaRex.Application.Metals;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Tests.Pricing;

namespace TeldaRex.Tests.Application;

public class AssetAllocationTests
{
    [Fact]
    public async Task A_digital_gold_buy_is_valued_at_the_rate_and_left_out_of_the_market_holdings()
    {
        // The app is built from the running price server, so the rates the valuation uses are
        // served locally.
        await using var api = await PriceClientTests.StandIn.StartAsync();
        using var app = api.App();
        using var scope = app.Services.CreateScope();
        var db = app.Get<ITeldaRexDbContext>(scope);
        var household = new Household { Name = "H" };
        var gold = new Account { HouseholdId = household.Id, Name = "SafeGold", Type = AccountType.DigitalMetal, AssetClass = AssetClass.DigitalGold };
        db.Households.Add(household);
        db.Accounts.Add(gold);
        await db.SaveChangesAsync();
        var metals = app.Get<IMetalService>(scope);

        // As Quick add records a metal buy: the trade, then today's valuation at the rate.
        await metals.RecordAsync(household.Id, gold.Id, DateOnly.FromDateTime(DateTime.Today), TradeType.Buy, 26000m, 2m, purity: "24K");
        await metals.RefreshValuationsAsync(household.Id);

        // The investment value is the amount paid, 26,000. The current value is 2 grams × 13,553 =
        // 27,106.
        var row = Assert.Single((await app.Get<AssetAllocationService>(scope).GetAllocationAsync(household.Id)).Rows);
        // The stand-in's latest 24K rate is 13,553 a gram.
        Assert.Equal((AssetClass.DigitalGold, 26000m, 27106m), (row.AssetClass, row.InvestmentValue, row.CurrentValue));
        // A metal account is valued only through the metal service, so it adds nothing to equity
        // holdings or to the portfolio's market value.
        Assert.Empty(await app.Get<EquityQueryService>(scope).GetHoldingsAsync(household.Id));
        Assert.Equal(0m, (await app.Get<PortfolioAnalyticsService>(scope).GetSummaryAsync(household.Id)).MarketValue);
    }
}
