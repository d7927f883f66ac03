/*
 * Renders a review card for a statement extracted from a brokerage and saves its trades into an
 * account the user picks. On initialization it counts buys, sells and dividends and fills the
 * shared AccountTarget choice with defaults for a new account. It then loads the household's
 * accounts and picks a target: the preferred account if it is listed, otherwise an identity match,
 * otherwise a new account. Each render helper opens its own region. Committing creates the account
 * if needed, passes the statement to the equity commit service, records the account's identity and
 * reports the counts through OnCommitted; any exception becomes the on-screen error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Analytics;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

public class EquityReview : ComponentBase
{
    /// <summary>
    /// Rows shown before Show all is pressed; with 55 trades, rows 1 to 40 render and the button
    /// reads Show all 55.
    /// </summary>
    private const int TradePreviewLimit = 40;

    /// <summary>
    /// Added after the card as raw markup, so these rules are placed in the page next to the
    /// component's output.
    /// </summary>
    private const string Styles =
        "<style>\r\n" +
        "    .eq-summary { display:flex; gap:0.4rem; flex-wrap:wrap; }\r\n" +
        "    .eq-chip { font-size:var(--step-xs); font-weight:700; color:var(--text-muted); background:var(--surface); border-radius:99px; padding:0.15rem 0.6rem; }\r\n" +
        "    .eq-table td { vertical-align:top; }\r\n" +
        "    .bulk-dim { color:var(--text-muted); font-size:var(--step-sm); }\r\n" +
        "</style>";

    /// <summary>
    /// Passed to the commit service as the importId the trades are saved under.
    /// </summary>
    [Parameter, EditorRequired] public Guid ImportId { get; set; }
    [Parameter, EditorRequired] public ExtractedPortfolioStatement Portfolio { get; set; } = null!;
    [Parameter] public EventCallback<ReviewOutcome> OnCommitted { get; set; }

    /// <summary>
    /// Tried first when choosing a target, but only if it appears in the household's account list;
    /// PreferredIsAutoMatch is passed along with it.
    /// </summary>
    [Parameter] public Guid? PreferredAccountId { get; set; }
    [Parameter] public bool PreferredIsAutoMatch { get; set; }
    /// <summary>
    /// Default name for a new account; the broker name is used when this is null.
    /// </summary>
    [Parameter] public string? SuggestedName { get; set; }

    /// <summary>
    /// Read from the shared choice object that AccountTarget edits; the commit button stays
    /// disabled until it reports complete.
    /// </summary>
    private bool CanCommit => _target.IsComplete;

    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IEquityCommitService EquityCommit { get; set; } = null!;
    [Inject] private IAccountService Accounts { get; set; } = null!;

    private List<AccountSummary> _accounts = new();
    /// <summary>
    /// The same instance is handed to AccountTarget as its Choice, so the selections made there are
    /// what CommitAsync reads.
    /// </summary>
    private readonly AccountTargetChoice _target = new();

    /// <summary>
    /// True while CommitAsync runs; it disables the commit button and changes its caption to
    /// Saving….
    /// </summary>
    private bool _committing;
    private bool _showAll;
    private string? _error;
    /// <summary>
    /// Chip counts, computed once in OnInitializedAsync and not on later parameter sets; dividends
    /// are counted by row kind, buys and sells by trade type.
    /// </summary>
    private int _buys;
    private int _sells;
    private int _dividends;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card review");
        RenderHeader(builder, 2);
        RenderWarnings(builder, 3);
        RenderDetails(builder, 4);
        RenderTarget(builder, 5);
        RenderTrades(builder, 6);
        RenderActions(builder, 7);
        builder.CloseElement();
        builder.AddMarkupContent(8, Styles);
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        // The region gives this helper its own sequence numbering, so the numbers inside can
        // restart at zero without clashing with the caller's.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review__head");

        builder.OpenElement(2, "div");
        builder.AddMarkupContent(3, "<p class=\"eyebrow\">Review before commit</p>");
        builder.OpenElement(4, "h2");
        builder.AddAttribute(5, "class", "review__title");
        builder.AddContent(6, Portfolio.BrokerName);
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "review__source");
        builder.AddContent(9, "Read by ");
        builder.AddContent(10, Portfolio.Source);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "eq-summary");
        RenderChip(builder, 13, _buys, " buys");
        builder.AddContent(14, " ");
        RenderChip(builder, 15, _sells, " sells");
        builder.AddContent(16, " ");
        RenderChip(builder, 17, _dividends, " div");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderChip(RenderTreeBuilder builder, int sequence, int count, string caption)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "eq-chip");
        builder.AddContent(2, count);
        builder.AddContent(3, caption);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderWarnings(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        // Nothing inside the region is rendered when the statement has no warnings.
        if (Portfolio.Warnings.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "review__warnings");
            foreach (string warning in Portfolio.Warnings)
            {
                // Every warning reuses the same sequence numbers, which is how Blazor expects
                // siblings emitted in a loop.
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "review__warning");
                builder.AddContent(4, warning);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void RenderDetails(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, "<div class=\"card__label\">Statement details</div>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "review__details");
        RenderField(builder, 3, "Broker", Portfolio.BrokerName);
        // A missing holder or account number shows a dash rather than an empty box.
        RenderField(builder, 4, "Account holder", Portfolio.AccountHolder ?? "—");
        RenderField(builder, 5, "Client / account", Portfolio.AccountNumber ?? "—", numeric: true);
        RenderField(builder, 6, "Currency", Portfolio.StatementCurrency);
        RenderField(builder, 7, "Period", Period());
        RenderField(builder, 8, "Trades", Portfolio.TradeCount, numeric: true);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderField(RenderTreeBuilder builder, int sequence, string label, object? value, bool numeric = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "field");
        builder.AddMarkupContent(2, $"<label>{label}</label>");
        builder.OpenElement(3, "input");
        if (numeric)
            builder.AddAttribute(4, "class", "num");
        builder.AddAttribute(5, "value", value);
        // A name-only attribute, so the input is rendered with readonly set.
        builder.AddAttribute(6, "readonly");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTarget(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, "<div class=\"card__label\">Save to brokerage account</div>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "review__target");
        builder.OpenComponent<AccountTarget>(3);
        builder.AddComponentParameter(4, "Choice", _target);
        builder.AddComponentParameter(5, "Accounts", (IReadOnlyList<AccountSummary>)_accounts);
        builder.AddComponentParameter(6, "AllowKindEdit", false);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTrades(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, "<div class=\"card__label\">Trades</div>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "review__table-wrap");
        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", "table eq-table");
        builder.AddMarkupContent(5, "<thead><tr><th>Date</th><th>Type</th><th>Security</th><th class=\"num\">Qty</th><th class=\"num\">Price</th><th class=\"num\">Fees</th><th>Ccy</th></tr></thead>");
        builder.OpenElement(6, "tbody");
        // When _showAll is set, Take(int.MaxValue) yields every trade; otherwise at most
        // TradePreviewLimit are shown.
        foreach (var trade in Portfolio.Trades.Take(_showAll ? int.MaxValue : TradePreviewLimit))
            RenderTradeRow(builder, 7, trade);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown only when trades exceed the limit: with exactly 40 trades there is no button.
        if (Portfolio.Trades.Count > TradePreviewLimit && !_showAll)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn review__addrow");
            // A callback created with this as receiver makes Blazor re-render the component after
            // the click, which expands the table.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAll = true; }));
            builder.AddContent(11, "Show all ");
            builder.AddContent(12, Portfolio.Trades.Count);
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private static void RenderTradeRow(RenderTreeBuilder builder, int sequence, ExtractedTrade trade)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "class", "bulk-dim");
        // Date and money formats follow the current culture; N2 turns 1234.5 into 1,234.50 under
        // an English culture.
        builder.AddContent(3, trade.TradeDate.ToString("dd MMM yy"));
        builder.CloseElement();

        builder.OpenElement(4, "td");
        builder.AddContent(5, trade.Type);
        builder.CloseElement();

        builder.OpenElement(6, "td");
        builder.AddContent(7, trade.SecurityName);
        builder.AddMarkupContent(8, "<br>");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "bulk-dim");
        builder.AddContent(11, trade.Isin);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "td");
        builder.AddAttribute(13, "class", "num");
        builder.AddContent(14, trade.Quantity);
        builder.CloseElement();

        builder.OpenElement(15, "td");
        builder.AddAttribute(16, "class", "num");
        builder.AddContent(17, trade.Price.ToString("N2"));
        builder.CloseElement();

        builder.OpenElement(18, "td");
        builder.AddAttribute(19, "class", "num");
        builder.AddContent(20, trade.Fees.ToString("N2"));
        builder.CloseElement();

        builder.OpenElement(21, "td");
        builder.AddContent(22, trade.Currency);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "review__actions");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "review__count num");
        builder.AddContent(4, Portfolio.TradeCount);
        builder.AddContent(5, " trades");
        builder.CloseElement();
        builder.AddContent(6, " ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn--accent");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitAsync));
        // Blazor omits a false boolean attribute, so the button is enabled only when no save is
        // running and the target is complete.
        builder.AddAttribute(10, "disabled", _committing || !CanCommit);
        builder.AddContent(11, _committing ? "Saving…" : "Commit trades");
        builder.CloseElement();
        builder.CloseElement();

        // Holds either the missing-account message or the message of an exception thrown during
        // commit.
        if (_error != null)
        {
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "review__error");
            builder.AddContent(14, _error);
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        _buys = Portfolio.Trades.Count(t => t.Type == TradeType.Buy);
        _sells = Portfolio.Trades.Count(t => t.Type == TradeType.Sell);
        _dividends = Portfolio.Trades.Count(t => t.Kind == EquityRowKind.Dividend);

        // The new-account fields are filled before a target is chosen, so they hold defaults
        // whichever option is selected below.
        _target.NewName = SuggestedName ?? Portfolio.BrokerName;
        _target.NewType = Portfolio.SuggestedAccountType;
        // Asset class is derived from the statement currency.
        _target.NewAssetClass = EquityClassifier.ForCurrency(Portfolio.StatementCurrency);

        // Loaded before the choice below, because the preferred account is accepted only if it is
        // in this list.
        _accounts = (await Accounts.ListAsync(Session.HouseholdId)).ToList();

        // Target order: the listed preferred account, then a match on account number and
        // institution code marked as auto-matched, then a new account.
        if (PreferredAccountId is { } pref && _accounts.Any(a => a.Id == pref))
            _target.UseExisting(pref, PreferredIsAutoMatch);
        else if (await Accounts.FindMatchAsync(Session.HouseholdId, Portfolio.AccountNumber, Portfolio.InstitutionCode) is { } match)
            _target.UseExisting(match, autoMatched: true);
        else
            _target.UseNew();
    }

    private async Task CommitAsync()
    {
        // Clear a previous failure; Blazor re-renders while the awaits below are pending, so the
        // Saving… caption shows during the save.
        _error = null;
        _committing = true;
        try
        {
            Guid accountId;
            if (_target.CreateNew)
            {
                // The trimmed name is used, and the statement's account number and institution
                // code are stored on the new account.
                accountId = await Accounts.CreateAsync(Session.HouseholdId, _target.NewName.Trim(), _target.NewType, _target.NewAssetClass,
                    maskedNumber: Portfolio.AccountNumber, institutionCode: Portfolio.InstitutionCode);
                // A retry after a later step fails saves into this account rather than making another.
                _accounts = (await Accounts.ListAsync(Session.HouseholdId)).ToList();
                // The list was reloaded just above, so the list AccountTarget receives includes
                // this newly selected account.
                _target.UseExisting(accountId, autoMatched: false);
            }
            else if (_target.ExistingAccountId is { } id) accountId = id;
            else { _error = "Choose an account to save into."; return; }

            // Trades are written before the identity is learned and before OnCommitted runs, so a
            // failure here leaves the target switched to the account but reports nothing.
            var report = await EquityCommit.CommitAsync(Session.HouseholdId, accountId, Portfolio, importId: ImportId);

            // Links the statement's account number and institution code to the account that was
            // used.
            await Accounts.LearnIdentityAsync(Session.HouseholdId, accountId, Portfolio.AccountNumber, Portfolio.InstitutionCode);

            // Reports the account used plus the inserted, duplicate-skipped and created-security
            // counts from the commit report.
            await OnCommitted.InvokeAsync(new ReviewOutcome(accountId, report.Inserted, report.DuplicatesSkipped, report.SecuritiesCreated));
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _committing = false; }
    }

    /// <summary>
    /// Shows both ends as day, short month and four-digit year; if either end is missing, shows a
    /// dash.
    /// </summary>
    private string Period()
        => Portfolio.PeriodStart is { } s && Portfolio.PeriodEnd is { } e
            ? $"{s:dd MMM yyyy} – {e:dd MMM yyyy}"
            : "—";
}
