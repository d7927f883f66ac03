/*
 * bUnit and unit tests of three shared components. The assistant's markdown renderer must escape
 * raw HTML while still formatting. The donut chart must size its arcs by share and drop empty
 * slices. The account-target picker must report completeness as the user either picks an existing
 * account or names a new one.
 */
using Bunit;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Tests.UI;

public class ComponentTests : BunitContext
{
    [Fact]
    public void Assistant_markdown_keeps_the_models_raw_html_off_the_page()
    {
        // The input mixes a script tag, an img with an onerror handler inside a list item, and
        // inline code containing "<", so each escaping path is checked.
        var html = AssistantMarkdown.ToHtml("<script>alert(1)</script> is **bold**\n- <img src=x onerror=alert(2)>\n- `a<b`");

        Assert.DoesNotContain("<script", html);
        Assert.DoesNotContain("<img", html);
        Assert.Contains("&lt;script&gt;", html);
        Assert.Contains("<strong>bold</strong>", html);
        // The list item is still built, but its img tag comes out as escaped text.
        Assert.Contains("<ul><li>&lt;img", html);
        Assert.Contains("<code>a&lt;b</code>", html);
    }

    [Fact]
    public void Donut_slices_take_their_shares_of_the_whole()
    {
        var cut = Render<DonutChart>(ps => ps
            .Add(p => p.Slices, [new("Equity", 300m, "red"), new("Cash", 100m, "blue"), new("Gold", 0m, "gold")])
            .Add(p => p.CenterValue, "₹400")
            .Add(p => p.CenterLabel, "NET WORTH"));

        var arcs = cut.FindAll("circle.dchart__arc");
        // Gold's zero value yields no arc, so only two circles are drawn.
        Assert.Equal(2, arcs.Count);
        // The shares are out of 400: Equity's 300 is 75 and Cash's 100 is 25, each followed by the
        // rest of a 100-unit circle as the gap.
        Assert.Equal("75 25", arcs[0].GetAttribute("stroke-dasharray"));
        Assert.Equal("25 75", arcs[1].GetAttribute("stroke-dasharray"));
        Assert.Equal("-50", arcs[1].GetAttribute("stroke-dashoffset"));
        Assert.Equal(["75%", "25%"], cut.FindAll(".dchart__pct").Select(e => e.TextContent));
    }

    [Fact]
    public void Account_target_renders_its_choices_and_reports_when_complete()
    {
        var savings = new AccountSummary(Guid.NewGuid(), "Salary", AccountType.Savings, AssetClass.Cash, "1234");
        var choice = new AccountTargetChoice();
        var changed = 0;
        var cut = Render<AccountTarget>(ps => ps
            .Add(p => p.Choice, choice)
            .Add(p => p.Accounts, new[] { savings })
            .Add(p => p.OnChanged, () => changed++));

        // A fresh choice is incomplete until an account is picked.
        Assert.False(choice.IsComplete);
        Assert.Contains(cut.FindAll("select option"), o => o.GetAttribute("value") == savings.Id.ToString());
        cut.Find("select").Change(savings.Id.ToString());
        Assert.True(choice.IsComplete);

        // The second radio switches to naming a new account, which leaves the choice incomplete
        // until a name is typed.
        cut.FindAll("input[type=radio]")[1].Change(true);
        Assert.False(choice.IsComplete);
        cut.Find("input[placeholder='Account name']").Change("New demat");
        Assert.True(choice.IsComplete);
        Assert.Equal(2, cut.FindAll("div.atarget select").Count);
        // Each change above raises OnChanged, so the count is at least three.
        Assert.True(changed >= 3);
    }
}
