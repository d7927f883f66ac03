/*
 * Renders the assistant panel with bUnit, using the program's registrations and an AI local-server
 * endpoint on a loopback port that has just been closed. The test asks a question and checks three
 * things: an error naming that address appears, no live message is left, and the input is enabled
 * again.
 */
using System.Net;
using System.Net.Sockets;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Entities;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests.UI;

public class AssistantPanelTests : BunitContext
{
    [Fact]
    public void An_unreachable_AI_server_shows_as_the_answers_error()
    {
        // A loopback port that nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the operating system choose a free port; stopping the listener
        // leaves that port closed, so a connection to it fails.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using var app = new TestApp();
        // The same configuration is registered into bUnit's own container, which is the one the
        // rendered component resolves from.
        Program.AddTeldaRex(Services, app.Configuration);
        JSInterop.Mode = JSRuntimeMode.Loose;
        var household = new Household { Name = "Rao household" };
        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<TeldaRexDbContext>(scope);
            db.Add(household);
            db.SaveChanges();
        }
        // The panel works on the session's household, set here on bUnit's container.
        Services.GetRequiredService<AppSession>().HouseholdId = household.Id;
        // Settings -> AI: Local server at that address.
        Services.GetRequiredService<AiSettingsService>().Save(new AiOptions
        {
            Mode = AiExtractionMode.LocalServer, Endpoint = $"http://127.0.0.1:{port}/v1", Model = "any",
        });

        var cut = Render<AssistantPanel>(ps => ps.Add(p => p.Embedded, true));
        cut.Find("textarea.asst__input").Input("What is my net worth?");
        cut.Find("form.asst__ask").Submit();

        // The wait allows up to 30 seconds for the failed request to surface as an error.
        var error = cut.WaitForElement(".asst__error", TimeSpan.FromSeconds(30));
        Assert.Contains($"127.0.0.1:{port}", error.TextContent);
        Assert.Empty(cut.FindAll(".asst-msg--live"));
        Assert.NotNull(cut.Find("textarea.asst__input:not([disabled])"));
    }
}
