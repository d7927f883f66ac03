/*
 * Code-behind for a credit card detail page. Each time parameters are set it resets the view state
 * and fetches the card, then loads the selected cycle's transactions and a six-cycle spend
 * history; both loads read _card, so the fetch must come first. Changing the cycle tab refetches
 * rows from the service, while changing the filter only re-slices the rows already held. Category
 * totals and the history footnote are computed on demand from that held state. A payment sheet
 * chooses an amount and a date, then adds a one-off scheduled transaction against this card's
 * account Id.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Application.Transactions;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

/// <summary>
/// Full-page credit card detail. Renders the card visual / outstanding / payment-due heroes on
/// top, the cycle's transactions on the left and the charts (spend history, categories) on the
/// right. The one write the surface has is "Schedule payment", a one-off scheduled credit against
/// the card (posted from Transactions once the money actually goes through).
/// </summary>
public partial class CreditCardDetails
{
    /// <summary>
    /// Null either before the fetch completes or when GetAsync returns nothing; _loaded tells these
    /// two cases apart.
    /// </summary>
    private CreditCardDetail? _card;
    private bool _loaded;

    /// <summary>
    /// _cycleRows holds every fetched row of the selected cycle, and _txns is the filtered view of
    /// it. Under the All filter both fields refer to the same list.
    /// </summary>
    private IReadOnlyList<TransactionListItem> _cycleRows = Array.Empty<TransactionListItem>();
    private IReadOnlyList<TransactionListItem> _txns = Array.Empty<TransactionListItem>();
    private List<CycleSpend> _history = [];

    private TxnFilter _filter = TxnFilter.All;
    private CycleTab _cycleTab = CycleTab.Current;

    // ---- schedule-payment sheet ----
    private bool _showSheet;
    private PayChoice _choice = PayChoice.Full;
    private decimal? _customAmount;
    private DateOnly _payDate;
    private bool _busy;
    private string? _error;
    private string? _scheduledNote;

    [Parameter] public Guid Id { get; set; }

    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IScheduledTransactionService Scheduled { get; set; } = null!;
    [Inject] private ITransactionService Txns { get; set; } = null!;
    [Inject] private ICreditCardService Cards { get; set; } = null!;

    /// <summary>The cycle the transactions / category cards are windowed to.</summary>
    private BillingCycle SelectedCycle => _cycleTab == CycleTab.Last && _card?.LastCycle is { } last
        ? last
        : _card!.CurrentCycle;

    protected override async Task OnParametersSetAsync()
    {
        // Tab, filter and note are reset so that moving to another card's Id does not carry over
        // the previous card's view.
        _loaded = false;
        _cycleTab = CycleTab.Current;
        _filter = TxnFilter.All;
        _scheduledNote = null;
        _card = await Cards.GetAsync(Session.HouseholdId, Id);
        _loaded = true;
        await LoadTransactionsAsync();
        await LoadHistoryAsync();
    }

    // ================================================================= selectors

    private async Task SetCycleAsync(CycleTab tab)
    {
        // Selecting the tab that is already active does nothing and skips a refetch.
        if (_cycleTab == tab)
            return;
        _cycleTab = tab;
        await LoadTransactionsAsync();
    }

    private async Task SetFilterAsync(TxnFilter filter)
    {
        _filter = filter;
        ApplyFilter();
        await Task.CompletedTask; // render-only — the cycle's rows are already loaded
    }

    private async Task LoadTransactionsAsync()
    {
        if (_card is null)
        {
            _cycleRows = Array.Empty<TransactionListItem>();
            _txns = Array.Empty<TransactionListItem>();
            return;
        }
        // If Last is selected but the card has no LastCycle, SelectedCycle falls back to the
        // current cycle.
        var cycle = SelectedCycle;
        // At most 500 rows are fetched, so both the list and the category totals cover only those
        // rows.
        _cycleRows = await Txns.ListAsync(
            Session.HouseholdId, accountId: Id, from: cycle.From, to: cycle.To, take: 500);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Negative amounts count as purchases and positive ones as payments. A zero-amount row
        // appears only under All.
        _txns = _filter switch
        {
            TxnFilter.Purchases => _cycleRows.Where(t => t.Amount < 0).ToList(),
            TxnFilter.Payments => _cycleRows.Where(t => t.Amount > 0).ToList(),
            _ => _cycleRows,
        };
    }

    // ================================================================= charts

    /// <summary>Six cycles of spend, oldest → newest — each window starts on the card's current
    /// statement day, so every bar is one real billing cycle.</summary>
    private async Task LoadHistoryAsync()
    {
        _history = [];
        if (_card is null)
            return;
        // Window starts step back month by month from the current cycle's start day, clamped to
        // each month's length. Anchor 31 Mar gives 31 Oct, 30 Nov, 31 Dec, 31 Jan, 28 or 29 Feb,
        // 31 Mar.
        var anchor = _card.CurrentCycle.From;
        var starts = new List<DateOnly>();
        for (var i = 5; i >= 0; i--)
        {
            var month = anchor.AddMonths(-i);
            starts.Add(new DateOnly(month.Year, month.Month, Math.Clamp(anchor.Day, 1, DateTime.DaysInMonth(month.Year, month.Month))));
        }
        // One fetch spans all six windows, capped at 2000 rows, and the rows are bucketed in
        // memory below.
        var rows = await Txns.ListAsync(
            Session.HouseholdId, accountId: Id, from: starts[0], to: _card.CurrentCycle.To, take: 2000);
        for (var i = 0; i < starts.Count; i++)
        {
            var current = i == starts.Count - 1;
            var from = starts[i];
            // Each past window ends the day before the next window starts, and the last one runs
            // to the current cycle's end. The bar label is the end date's month, so 31 Oct–29 Nov
            // reads "Nov".
            var to = current ? _card.CurrentCycle.To : starts[i + 1].AddDays(-1);
            // Spend is the negated sum of negative amounts only. Purchases of -1200 and -300 give
            // 1500, and payments are ignored.
            var spend = -rows.Where(r => r.Date >= from && r.Date <= to && r.Amount < 0).Sum(r => r.Amount);
            _history.Add(new CycleSpend(to.ToString("MMM"), spend, current));
        }
    }

    private string HistoryFootnote()
    {
        // Only past cycles with positive spend feed the average, so empty earlier cycles do not
        // pull it down.
        var past = _history.Where(h => !h.IsCurrent && h.Spend > 0).ToList();
        if (past.Count == 0)
            return "First cycle on record.";
        var avg = past.Average(h => h.Spend);
        var line = $"Avg {Services.Money.Compact(avg)} per cycle";
        // The last history entry is the current cycle. With an average of 1000 and current spend
        // of 1250 the line reads "25% heavier"; anything within 1% reads "on pace".
        if (_history.LastOrDefault() is { Spend: > 0 } current && avg > 0)
        {
            var deltaPct = (double)((current.Spend - avg) / avg) * 100;
            line += Math.Abs(deltaPct) < 1
                ? $" · {current.Label} is on pace"
                : $" · {current.Label} is {Math.Abs(deltaPct):0}% {(deltaPct < 0 ? "lighter" : "heavier")}";
        }
        return line;
    }

    /// <summary>
    /// Reads _cycleRows rather than _txns, so the filter does not affect it. Blank category names
    /// are grouped as "Uncategorized", and only the top six by spend are kept.
    /// </summary>
    private List<CategoryRow> CategorySpend() =>
        _cycleRows.Where(t => t.Amount < 0)
            .GroupBy(t => string.IsNullOrWhiteSpace(t.CategoryName) ? "Uncategorized" : t.CategoryName!)
            .Select(g => new CategoryRow(g.Key, -g.Sum(t => t.Amount)))
            .OrderByDescending(c => c.Amount)
            .Take(6)
            .ToList();

    // ================================================================= payment schedule

    private static decimal FullDue(CreditCardDetail card) =>
        card.LastCycle is { IsSettled: false } last ? last.RemainingDue : card.Outstanding;

    /// <summary>
    /// Full uses the last cycle's RemainingDue when that cycle exists and is unsettled; otherwise
    /// it uses the whole Outstanding. Custom stays null until the user enters a value.
    /// </summary>
    private decimal? ChosenAmount => _card is null ? null : _choice switch
    {
        PayChoice.Min => _card.EstimatedMinimumDue,
        PayChoice.Full => FullDue(_card),
        _ => _customAmount,
    };

    private void OpenSheet()
    {
        if (_card is null)
            return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The default choice is the minimum when an estimate exists, then full if it is positive,
        // and custom otherwise.
        _choice = _card.EstimatedMinimumDue is not null ? PayChoice.Min
            : FullDue(_card) > 0 ? PayChoice.Full
            : PayChoice.Custom;
        // The pay date defaults to the due date, unless there is none or it has already passed, in
        // which case it is today.
        _payDate = _card.PaymentDueDate is { } due && due >= today ? due : today;
        _customAmount = null;
        _error = null;
        _showSheet = true;
    }

    private void CloseSheet()
    {
        _showSheet = false;
        _error = null;
    }

    private async Task ScheduleAsync()
    {
        // Rejects a missing card and a null, zero or negative amount, which includes Custom with
        // nothing entered.
        if (_card is not { } card || ChosenAmount is not ({ } amount and > 0))
        {
            _error = "Enter an amount greater than zero.";
            return;
        }
        _busy = true;
        _error = null;
        try
        {
            // On failure the exception message is shown and the sheet stays open. _busy is cleared
            // in either case.
            await Scheduled.AddAsync(Session.HouseholdId,
                new NewScheduledTransaction(Id, _payDate, amount, $"Card payment · {card.Name}", null, ScheduleFrequency.OneOff, null));
            _showSheet = false;
            _scheduledNote = $"{Services.Money.Inr0(amount)} scheduled for {_payDate:d MMM}";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    // ================================================================= formatting

    private static string CycleLabel(BillingCycle c) => $"{c.From:d MMM} – {c.To:d MMM}";

    /// <summary>
    /// A null DaysUntilDue reads "no bill due", -3 reads "overdue by 3 days" and 1 reads "next due
    /// in 1 day".
    /// </summary>
    private static string HeadDueText(CreditCardDetail c) => c.DaysUntilDue switch
    {
        null => "no bill due",
        < 0 and var d => $"overdue by {-d} {Plural(-d)}",
        0 => "due today",
        int d => $"next due in {d} {Plural(d)}",
    };

    private static string DaysHeadline(int days) => days switch
    {
        < 0 => "Overdue",
        0 => "Due today",
        1 => "1 day",
        _ => $"{days} days",
    };

    /// <summary>Digits-only last four of the card's masked number, for display — never a full PAN.</summary>
    private static string? Last4(string? masked)
    {
        if (string.IsNullOrWhiteSpace(masked))
            return null;
        var digits = new string(masked.Where(char.IsDigit).ToArray());
        // "XXXX XXXX XXXX 1234" yields "1234". Fewer than four digits are returned as they are,
        // and no digits give null.
        return digits.Length >= 4 ? digits[^4..] : digits.Length > 0 ? digits : null;
    }

    private static string Monogram(TransactionListItem t) => Initials(t.CategoryName ?? t.Description);

    private static string Initials(string text)
    {
        // Words that do not start with a letter are skipped. "Food & Dining" gives "FD", a single
        // word "Fuel" gives "FU", and no usable words give "··".
        var words = text
            .Split([' ', '·', '&', '/', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 0 && char.IsLetter(w[0]))
            .Take(2)
            .ToArray();
        return words.Length switch
        {
            0 => "··",
            1 => words[0][..Math.Min(2, words[0].Length)].ToUpperInvariant(),
            _ => string.Concat(char.ToUpperInvariant(words[0][0]), char.ToUpperInvariant(words[1][0])),
        };
    }

    private static string Plural(int days) => days == 1 ? "day" : "days";

    /// <summary>
    /// The ratio is clamped to 0–1, so 1.3 shows "100%" and 0.456 shows "45.6%". Invariant culture
    /// keeps the decimal point fixed.
    /// </summary>
    private static string Pct(double ratio) =>
        (Math.Clamp(ratio, 0d, 1d) * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Ratios of 0.75 and above are red, 0.4 up to 0.75 are gold, and anything lower uses the brand
    /// colour.
    /// </summary>
    private static string UtilColor(double ratio) =>
        ratio >= 0.75 ? "var(--red-600)" : ratio >= 0.4 ? "var(--gold-600)" : "var(--brand-500)";

    private static readonly (TxnFilter Filter, string Label)[] Filters =
        [(TxnFilter.All, "All"), (TxnFilter.Purchases, "Purchases"), (TxnFilter.Payments, "Payments")];

    private sealed record CycleSpend(string Label, decimal Spend, bool IsCurrent);

    private sealed record CategoryRow(string Name, decimal Amount);

    private enum TxnFilter { All, Purchases, Payments }

    private enum CycleTab { Current, Last }

    private enum PayChoice { Min, Full, Custom }
}
