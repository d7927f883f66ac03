using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TeldaRex.Application.Loans;
using TeldaRex.Application.Notifications;

namespace TeldaRex.App.Services;

/// <summary>
/// Re-plans the household's per-item reminders (goals, loan instalments, dated obligations)
/// whenever one of those changes, and so that a missed instalment is caught up rather than
/// forgotten.
///
/// <para>
/// Callers (goals, loans) just call <see cref="NotifyChanged"/> after a write. Rapid
/// sequences are coalesced into one pass a moment after the last change.
/// </para>
/// </summary>
public sealed class ReminderScheduler(IServiceScopeFactory scopes, AppSession session, ILogger<ReminderScheduler> logger)
    : IReminderReplanSignal, IDisposable
{
    /// <summary>Long enough that a burst of edits is one pass; short enough to feel immediate.</summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1.5);

    private readonly object _lock = new();

    private CancellationTokenSource? _pending;

    /// <summary>Raised once a pass completes, so the settings page's counts refresh without a timer.</summary>
    public event Action? Changed;

    /// <summary>When the last pass finished, if any has run this session.</summary>
    public DateTimeOffset? LastRunUtc { get; private set; }

    /// <summary>Schedules a re-plan a moment from now; repeated calls are folded into one.</summary>
    public void NotifyChanged()
    {
        // Each call cancels the previous pending pass, so only the last of a burst reaches
        // RunAsync.
        CancellationTokenSource cts;
        lock (_lock)
        {
            _pending?.Cancel();
            _pending = cts = new CancellationTokenSource();
        }

        var ct = cts.Token;
        // The token is also given to Task.Run, so an already-cancelled pass never starts.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(Debounce, ct);
                await RunAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // A newer change arrived; that pass will cover this one too.
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, since the caller does not await this task.
                logger.LogWarning(ex, "Re-planning reminders failed.");
            }
        }, ct);
    }

    /// <summary>
    /// Catches loan obligations up to today first, then schedules — so a repayment the user
    /// missed while the app was closed is reminded of like one that came due while it was open.
    /// </summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        var household = session.HouseholdId;
        // With no household in session there is nothing to plan.
        if (household == Guid.Empty)
            return;

        using var scope = scopes.CreateScope();

        var today = DateOnly.FromDateTime(DateTime.Today);
        // Catch-up failures are ignored unless the pass was cancelled; cancellation still
        // propagates.
        try
        {
            await scope.ServiceProvider.GetRequiredService<ILoanCatchUp>().RunAsync(household, today, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // No loans yet, or the catch-up hit a transient failure — reminders still replan.
        }

        // The flag is false in demo mode; its effect lies inside ReplanAsync.
        await scope.ServiceProvider.GetRequiredService<INotificationService>()
            .ReplanAsync(household, session.Mode != DataMode.Demo, ct);

        LastRunUtc = DateTimeOffset.UtcNow;

        // The handler is copied before invoking; this runs on a pool thread.
        Changed?.Invoke();
    }

    public void Dispose()
    {
        lock (_lock)
            _pending?.Cancel();
    }
}
