using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Pricing;

namespace TeldaRex.App.Services;

/// <summary>
/// Coordinates the toolbar Refresh button. Pages register a reload callback while mounted;
/// the shell triggers a price refresh and then asks the registered page to reload.
/// </summary>
public sealed class RefreshBus(IServiceProvider services)
{
    /// <summary>
    /// Only one page's callback is held; registering another replaces it.
    /// </summary>
    private Func<Task>? _reload;

    /// <summary>True while a request is in flight, so the button can spin and ignore clicks.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>A short human-readable line for the last refresh (e.g. "Refreshed 312 NAVs at 23:05"), or <c>null</c> if none yet.</summary>
    public string? Note { get; private set; }

    public event Action? Changed;

    /// <summary>Raised once an explicit price refresh has finished, whatever the page.</summary>
    public event Action? PricesRefreshed;

    /// <summary>Registers / clears the UI-refresh callback for the current page.</summary>
    public void SetReload(Func<Task> reload)
    {
        _reload = reload;
        Changed?.Invoke();
    }

    /// <summary>
    /// Compares delegates, so a page unmounting after its successor registered does not clear the
    /// successor's callback.
    /// </summary>
    public void ClearReload(Func<Task> reload)
    {
        if (_reload == reload)
            _reload = null;
    }

    /// <summary>Runs the page's own loader — the same refresh a view change performs.</summary>
    public Task ReloadAsync() => _reload?.Invoke() ?? Task.CompletedTask;

    public async Task RequestAsync()
    {
        // A second click while a refresh runs is dropped, not queued.
        if (IsBusy)
            return;

        IsBusy = true;
        Note = null;
        Changed?.Invoke();
        try
        {
            // A null summary means the service did not answer. The note then distinguishes a
            // deployed service that may be starting from a local one that is not running.
            var summary = await services.GetRequiredService<IPriceClient>().RefreshAsync();
            var endpoint = services.GetRequiredService<IPriceApiEndpoint>();

            Note = summary is not null
                ? $"Refreshed {summary.SchemesRefreshed:N0} NAVs at {summary.CompletedAt.LocalDateTime:HH:mm}."
                : endpoint.Current != PriceApiEnvironment.Local
                    ? "The " + (endpoint.Current == PriceApiEnvironment.Production ? "production" : "pre-production")
                        + " price service did not answer; it may be waking up — try again in a moment."
                    : "Price service unreachable — start it with the run-local script.";

            // The page reloads only after prices are fetched, so it shows the new values.
            if (_reload is not null)
                await _reload();
        }
        catch (Exception ex)
        {
            // Any failure, including a failing reload, becomes the note, and the busy state is
            // still cleared below.
            Note = ex.Message;
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
            // Raised even after a failure or an unanswered request.
            PricesRefreshed?.Invoke();
        }
    }
}
