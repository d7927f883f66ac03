using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Pricing;

namespace TeldaRex.App.Services;

/// <summary>
/// Pulls the day's exchange rates from SBI Card's own published page the first time
/// the app runs on a new day.
///
/// The fetch runs in the background and never blocks the caller; a failure is
/// swallowed and the rest of the app stays usable.
/// </summary>
public sealed class SbiForexDailyRefresh(IServiceScopeFactory scopes,
    TimeProvider clock)
{
    /// <summary>
    /// Holds the check-in value returned by the refresh policy, written only after a refresh
    /// completes.
    /// </summary>
    private const string DoneKey = "ww.sbi-forex.done";
    /// <summary>
    /// Holds the round-trip ("O") timestamp of the latest attempt, written before the fetch so a
    /// failed run still counts.
    /// </summary>
    private const string TriedKey = "ww.sbi-forex.tried";

    private int _running;

    public void RunIfDue()
    {
        // End-to-end runs never quote a live price.
        if (E2eHarness.IsActive) return;

        var now = clock.GetUtcNow();
        var done = PreferenceStore.Get(DoneKey, "");
        var tried = DateTimeOffset.TryParse(PreferenceStore.Get(TriedKey, ""),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t : (DateTimeOffset?)null;

        if (!SbiForexRefreshPolicy.IsDue(now, done, tried)) return;
        // Only one refresh runs at a time; a second caller that finds the flag set returns without
        // fetching.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;

        // Not awaited, so the caller never waits on the network; RunAsync catches every exception
        // itself.
        _ = RunAsync(now);
    }

    private async Task RunAsync(DateTimeOffset now)
    {
        try
        {
            // Recorded first, so the attempt counts however this run ends.
            PreferenceStore.Set(TriedKey, now.ToString("O",
                System.Globalization.CultureInfo.InvariantCulture));

            using var scope = scopes.CreateScope();
            var dto = await scope.ServiceProvider
                .GetRequiredService<IPriceClient>().RefreshSbiForexAsync();

            if (!SbiForexRefreshPolicy.Completes(now, dto)) return;

            // Only a completed refresh marks the day as done.
            if (SbiForexRefreshPolicy.CheckIn(now) is { } checkedInOn)
                PreferenceStore.Set(DoneKey, checkedInOn);
        }
        catch (Exception)
        {
        }
        finally { Interlocked.Exchange(ref _running, 0); }
    }
}
