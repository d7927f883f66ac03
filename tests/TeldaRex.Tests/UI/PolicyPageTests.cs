/*
 * Renders the policy page for a policy stored through the program's own start path. That path
 * signs in, begins a session, adds an endowment policy and ingests a PDF attached to it. The test
 * then checks the page's title, subtitle, premium, details and document list.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Components.Pages;
using TeldaRex.App.Services;
using TeldaRex.Application.Identity;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Enums;
using TeldaRex.Tests.Insurance;

namespace TeldaRex.Tests.UI;

public class PolicyPageTests : BunitContext
{
    [Fact]
    public async Task The_policy_page_shows_a_stored_policys_details_and_its_documents()
    {
        // The database is not migrated here; per TestApp, that is left to a test that runs the
        // start itself, as SessionStartup does below.
        using var app = new TestApp(migrate: false);
        using var scope = app.Services.CreateScope();
        var (user, _) = await app.Get<AccountSwitcher>(scope).SignInAsync(CloudProvider.Microsoft);
        await app.Get<SessionStartup>(scope).BeginAsync(user);
        var household = app.Get<AppSession>(scope).HouseholdId;
        // Most optional fields are null; the page is checked only on name, insurer, policy number,
        // premium, policy holder and the attached document.
        var policyId = await app.Get<IInsurancePolicyService>(scope).AddAsync(household, new PolicyInput(
            InsuranceCategory.Endowment, "Jeevan Anand", null, "Life Insurance Corporation", null, "LIC-778899", null,
            1_000_000m, [], "Ravi Rao", 26_500m, PremiumFrequency.Yearly, new DateOnly(2027, 4, 1), null, null,
            null, null, null, null, "[]", "[]", PolicyStatus.Active, null, null));
        await app.Get<IPolicyDocumentService>(scope).IngestAsync(household,
            new IngestFile("jeevan-anand.pdf", PolicyDocumentServiceTests.PolicyPdf()), attachToPolicyId: policyId);
        // The fallback provider lets the page resolve services from the scope that stored the
        // data, so it sees the same session and database.
        Services.AddFallbackServiceProvider(scope.ServiceProvider);
        JSInterop.Mode = JSRuntimeMode.Loose;

        var cut = Render<PolicyPage>(ps => ps.Add(p => p.Id, policyId));

        // The page loads its data asynchronously, so the title is polled for up to 10 seconds.
        cut.WaitForAssertion(() => Assert.Equal("Jeevan Anand", cut.Find(".polp-title").TextContent), TimeSpan.FromSeconds(10));
        Assert.Contains("Life Insurance Corporation · No. LIC-778899", cut.Find(".page-sub").TextContent);
        // The expected premium is formatted through Money.Inr0, so the test follows the page's own
        // formatting.
        Assert.Equal(Money.Inr0(26_500m), cut.Find(".polp-premium").TextContent);
        Assert.Contains("Ravi Rao", cut.Find(".polp-details").TextContent);
        var doc = Assert.Single(cut.FindAll(".polp-doc"));
        Assert.Equal("jeevan-anand.pdf", doc.QuerySelector(".polp-doc__name")!.TextContent);
        // The single document entry must show the ingested PDF's name and a page count of two.
        Assert.Contains("2 pages", doc.TextContent);
    }
}
