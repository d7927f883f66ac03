using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;
using TeldaRex.Application.StockPlans;
using TeldaRex.Domain.Entities;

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
}
