/*
 * Presents one extracted bank statement for review, lets the household edit its header fields and
 * transaction rows, and then saves the edited version into an existing or newly created account.
 * OnInitializedAsync copies Extracted into private editable fields and EditableRow objects. It
 * also loads categories and accounts, and settles a first target account: the preferred one, a
 * matched one or a new one. Each render reads those fields afresh, so totals, row flags and the
 * reconciliation banner follow every edit. CommitAsync resolves the account id, commits a
 * with-copy built from the edits, stores the passphrase, records the account's identity and raises
 * OnCommitted.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Transactions;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Review-first commit of an extracted statement.
///
/// Nothing reaches the database until the household picks an account and every extracted row
/// and header field is editable — the difference between a transcription tool and a tool that
/// silently poisons net worth with one bad read. A new account is named from
/// the statement, never "Account 1"; the statement passphrase, when one was used, is handed
/// to the store here rather than to the parser, because the account must exist to key on.
/// </summary>
public class ReviewStatement : ComponentBase
{
    /// <summary>
    /// Every service call below is scoped by Session.HouseholdId. Accounts lists, matches, creates
    /// and learns account identities. Txns supplies the category list. Commit writes the statement.
    /// Secrets keeps the passphrase keyed by account id.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IStatementSecretStore Secrets { get; set; } = default!;
    [Inject] private IStatementCommitService Commit { get; set; } = default!;
    [Inject] private ITransactionService Txns { get; set; } = default!;
    [Inject] private IAccountService Accounts { get; set; } = default!;

    /// <summary>
    /// Passed straight to the commit service together with the edited copy; nothing else in this
    /// component reads it.
    /// </summary>
    [Parameter, EditorRequired] public Guid ImportId { get; set; }
    /// <summary>
    /// Read for the initial values and as the base of the with-copy at commit; its own members are
    /// never assigned here, so InstitutionCode, Source and Warnings reach the commit exactly as
    /// extracted.
    /// </summary>
    [Parameter, EditorRequired] public ExtractedStatement Extracted { get; set; } = default!;
    /// <summary>
    /// Raised only after the commit, the passphrase storage and the identity learning have all
    /// finished without an exception.
    /// </summary>
    [Parameter] public EventCallback<ReviewOutcome> OnCommitted { get; set; }

    /// <summary>
    /// An account to commit into without asking the household to pick one — a lead left on an
    /// account it belongs to. Used only while it still belongs to this
    /// household; otherwise the matcher picks as usual.
    /// </summary>
    [Parameter] public Guid? PreferredAccountId { get; set; }

    /// <summary>
    /// True when <see cref="PreferredAccountId"/> came from automatic matching rather than an
    /// explicit choice.
    /// </summary>
    [Parameter] public bool PreferredIsAutoMatch { get; set; }

    /// <summary>
    /// A name for a new account, used ahead of the names read from the statement.
    /// </summary>
    [Parameter] public string? SuggestedName { get; set; }

    /// <summary>
    /// The passphrase that opened this statement — stored against the account once the
    /// commit has settled which account that is.
    /// </summary>
    [Parameter] public string? UsedPassword { get; set; }

    /// <summary>
    /// Working copies of the extracted transactions. Every edit, added row and removal happens on
    /// this list, and the commit rebuilds the transaction list from it in its current order.
    /// </summary>
    private List<EditableRow> _rows = new();
    /// <summary>
    /// Loaded once during initialization and not refreshed afterwards, so the dropdowns offer the
    /// categories that existed when the review opened.
    /// </summary>
    private IReadOnlyList<CategoryDto> _categories = Array.Empty<CategoryDto>();
    /// <summary>
    /// Replaced wholesale by LoadAccountsAsync, at start and again after a new account is created,
    /// so the picker can list that new account.
    /// </summary>
    private List<AccountSummary> _accounts = new();
    /// <summary>
    /// The same instance is handed to AccountTarget as its Choice parameter and read by CanCommit
    /// and CommitAsync, so the picker's state and the commit's target are one object.
    /// </summary>
    private readonly AccountTargetChoice _target = new();

    /// <summary>
    /// Editable header values seeded from Extracted; the header, the monogram and the committed
    /// copy all read these rather than Extracted.
    /// </summary>
    private string? _accountName, _accountNumber, _bankName, _branch, _ifsc;
    /// <summary>
    /// Held as DateTime at midnight for the date inputs; RowFlag and the commit turn them back into
    /// DateOnly with DateOnly.FromDateTime, which drops the zero time and gives back the same day.
    /// </summary>
    private DateTime? _periodStart, _periodEnd;
    /// <summary>
    /// Null means the balance was not read, which makes Reconciles null and hides the
    /// reconciliation banner altogether.
    /// </summary>
    private decimal? _opening, _closing;

    /// <summary>
    /// Set for the whole of CommitAsync; while it is true the commit button renders disabled and
    /// reads "Saving…".
    /// </summary>
    private bool _committing;
    /// <summary>
    /// Only decides whether the header edit fields render; the values stay in the fields above
    /// either way and are committed whether shown or not.
    /// </summary>
    private bool _showDetails;
    /// <summary>
    /// Table filter; when true, rows whose RowFlag is null are skipped in the markup but stay in
    /// _rows.
    /// </summary>
    private bool _onlyFlagged;
    /// <summary>
    /// Holds either the missing-account prompt or the message of an exception from CommitAsync;
    /// cleared at the start of each attempt.
    /// </summary>
    private string? _error;

    // ---------- Reconciliation -------------------------------------------------------

    /// <summary>
    /// opening + credits − debits compared with the statement's own closing balance, to the
    /// nearest paisa. Null when either end of the sum wasn't read — there is nothing to
    /// reconcile against, which is not the same failure as "it doesn't add up".
    /// </summary>
    private bool? Reconciles
    {
        // Worked example: an opening of 10,000 plus credits of 2,500 minus debits of 1,200 gives
        // 11,300. A closing of 11,300.00 reconciles, and so does 11,300.01 because the difference
        // is 0.01. A closing of 11,299.98 does not, because the difference is 0.02.
        get
        {
            // Both pattern matches must succeed; with either balance null the getter stops here
            // and returns null rather than false.
            if (_opening is not { } o || _closing is not { } c) return null;
            return Math.Abs(o + Credits - Debits - c) <= 0.01m;
        }
    }

    /// <summary>
    /// Blank amounts count as zero, so a row with neither debit nor credit changes neither total.
    /// Both sums are recomputed on every read, so an edited amount shows up at the next render.
    /// </summary>
    private decimal Credits => _rows.Sum(r => r.Credit ?? 0);
    private decimal Debits => _rows.Sum(r => r.Debit ?? 0);

    // ---------- Render helpers ---------------------------------------------------------

    private string Monogram
    {
        // Example: a bank name of "State Bank" keeps only its letters, "StateBank", and yields
        // "ST". InstitutionCode stands in only when _bankName is null; an edited-to-empty name
        // yields no letters and so "??", as does any source with fewer than two letters.
        get
        {
            // Two letters from the institution name or bank code.
            string letters = new(((_bankName ?? Extracted.InstitutionCode) ?? "??")
                .Where(char.IsLetter).ToArray());
            return letters.Length >= 2 ? letters[..2].ToUpperInvariant() : "??";
        }
    }

    /// <summary>
    /// Needs both ends of the period; the start shows day and short month, the end adds the year,
    /// and formatting follows the current culture. With either end missing the header leaves the
    /// period out.
    /// </summary>
    private string? PeriodLabel => _periodStart is { } s && _periodEnd is { } e
        ? $"{s:d MMM} – {e:d MMM yyyy}"
        : null;

    /// <summary>
    /// Why a row needs eyes, or null when it looks complete. Purely presentational: a blank
    /// or oddly-shaped row is not wrong data, and committing it is allowed — but the
    /// household's own alternative is to read the PDF again, so the nag has to point at what
    /// it doesn't trust rather than just appearing light.
    /// </summary>
    private string? RowFlag(EditableRow row)
    {
        // Checks run in this order and the first hit wins. A row with no amount and an empty
        // description reports only the missing amount, and fixing that reveals the next message.
        if ((row.Debit ?? 0) == 0 && (row.Credit ?? 0) == 0)
            return "No amount was read for this row.";
        // Example: a debit of 500 and a credit of 500 on one row trips this check; a debit of 500
        // with a credit of 0 or blank does not. Negative amounts never trip it.
        if ((row.Debit ?? 0) > 0 && (row.Credit ?? 0) > 0)
            return "Both a debit and a credit were read — one is probably wrong.";
        if (string.IsNullOrWhiteSpace(row.Description))
            return "The description came through empty.";
        // Dereferencing is fine here because the previous check already returned for null or
        // whitespace. "ATM" trims to three characters and is flagged, while "ATM1" is not.
        if (row.Description.Trim().Length < 4)
            return "The description is unusually short — the narration may be clipped.";
        if (row.Balance is null)
            return "No running balance was read for this row.";
        // Compared as whole days after converting the bound to DateOnly, so a row dated on the
        // first or last day of the period counts as inside it. Each bound is checked only when it
        // is set.
        if (_periodStart is { } s && row.Date < DateOnly.FromDateTime(s))
            return "This date falls before the statement period.";
        if (_periodEnd is { } e && row.Date > DateOnly.FromDateTime(e))
            return "This date falls after the statement period.";
        return null;
    }

    /// <summary>
    /// Runs RowFlag over every row on each read. The markup reads it several times per render, and
    /// each read reflects the latest edits.
    /// </summary>
    private int FlaggedCount => _rows.Count(RowFlagged);

    /// <summary>
    /// How a row's category got its value, for the small source marker under the dropdown.
    /// <see cref="CategorySource.Rule"/>, <see cref="CategorySource.History"/>,
    /// <see cref="CategorySource.Ai"/> and <see cref="CategorySource.Keyword"/> read "set by
    /// the system, unconfirmed"; <see cref="CategorySource.Manual"/> reads as the household's own
    /// pick. <see cref="CategorySource.None"/> needs no marker.
    /// </summary>
    private static string? SourceLabel(CategorySource source) => source switch
    {
        CategorySource.Rule => "rule",
        CategorySource.History => "learned",
        CategorySource.Ai => "AI",
        CategorySource.Keyword => "guess",
        CategorySource.Manual => "yours",
        _ => null,
    };

    /// <summary>
    /// Tooltip text for the source marker. None and any other value get an empty string, which
    /// never shows because the marker renders only when SourceLabel returns a name.
    /// </summary>
    private static string SourceHint(CategorySource source) => source switch
    {
        CategorySource.Rule => "From a rule you created by re-categorising this merchant before.",
        CategorySource.History => "Copied from how you categorised this merchant previously.",
        CategorySource.Ai => "Suggested by the AI — worth a glance before you commit.",
        CategorySource.Keyword => "Matched a built-in keyword. Change it if it's wrong.",
        CategorySource.Manual => "You chose this.",
        _ => "",
    };

    /// <summary>
    /// Which rows the guesser filled in, grouped by how — so the household knows the machine
    /// was already here before they start editing, and which ones are still theirs to decide.
    /// </summary>
    private string? CategorySummary
    {
        get
        {
            // Any source other than None counts, Manual included, so picks made on this screen
            // raise the categorised count too.
            List<EditableRow> categorised = _rows.Where(r => r.Source != CategorySource.None).ToList();
            // An empty statement returns null, so no note is shown; rows with nothing categorised
            // get the prompt instead.
            if (categorised.Count == 0)
                return _rows.Count == 0 ? null
                    : "Nothing was categorised automatically — set categories here or later in Transactions.";

            // Example: 10 rows, 4 set by AI and 2 by rules, give "6 of 10 categorised (4 AI, 2
            // rule)." Groups are ordered largest first, ties keep their first-seen order, and a
            // source without a label falls back to "set".
            List<string> parts = categorised.GroupBy(r => r.Source)
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Count()} {SourceLabel(g.Key) ?? "set"}")
                .ToList();
            return $"{categorised.Count} of {_rows.Count} categorised ({string.Join(", ", parts)}). Change any before committing.";
        }
    }

    private void SetRowCategory(EditableRow row, string? value)
    {
        // The "Uncategorized" option carries an empty value, which fails to parse and so clears
        // the category.
        bool parsed = Guid.TryParse(value, out Guid id);
        row.CategoryId = parsed ? id : null;
        // Picking a category is always the household's own decision, so whatever marker the
        // guesser put here is stale either way — "yours" for a real pick, nothing for "no category".
        row.Source = parsed ? CategorySource.Manual : CategorySource.None;
    }

    /// <summary>
    /// The yes/no form of RowFlag, used by FlaggedCount; the table calls RowFlag directly because
    /// it also needs the message for the tooltip.
    /// </summary>
    private bool RowFlagged(EditableRow row) => RowFlag(row) is not null;

    /// <summary>
    /// Depends only on the account choice; flagged rows, an unbalanced statement or zero rows do
    /// not disable the commit button.
    /// </summary>
    private bool CanCommit => _target.IsComplete;

    // ---------- Markup -----------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants so Blazor's diffing can match frames across
        // renders; inside the row and option loops the same numbers repeat for every item.
        // Everything below is rebuilt from the fields on each render, which is how totals, flags
        // and labels keep up with edits.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card review");

        // Header: monogram, bank and holder, opening and closing balances.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "review__head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "tile review__mark");
        builder.AddContent(6, Monogram);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n        ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "review__id");
        builder.OpenElement(10, "h2");
        builder.AddAttribute(11, "class", "review__title");
        // Falls back to "Statement" only when _bankName is null; a bank name edited to empty
        // renders an empty title.
        builder.AddContent(12, _bankName ?? "Statement");
        if (!string.IsNullOrEmpty(_accountNumber))
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "num review__acct");
            builder.AddContent(15, _accountNumber);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n            ");
        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "class", "review__meta");
        builder.AddContent(19, _accountName ?? "Account holder unknown");
        // Each separator is added only with the part it introduces, so an unknown period or reader
        // leaves no stray dot in the line.
        builder.AddContent(20, PeriodLabel is { } period ? " · " + period : "");
        builder.AddContent(21, string.IsNullOrEmpty(Extracted.Source) ? "" : " · read by " + Extracted.Source);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n        <div class=\"page-head__spacer\"></div>\r\n        ");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "review__bal");
        builder.AddMarkupContent(25, "<span class=\"section-label\">Opening</span>\r\n            ");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "num");
        // A balance that was not read shows a dash in place of the formatted amount.
        builder.AddContent(28, _opening is { } opening ? Money.Inr0(opening) : "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n        ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "review__bal");
        builder.AddMarkupContent(32, "<span class=\"section-label\">Closing</span>\r\n            ");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "num");
        builder.AddContent(35, _closing is { } closing ? Money.Inr0(closing) : "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The reconciliation banner below already says when opening and closing don't meet.
        List<string> warnings = Extracted.Warnings
            .Where(w => w.IndexOf("does not equal closing", StringComparison.OrdinalIgnoreCase) < 0)
            .ToList();

        // Reconciles is a nullable bool, so == true and == false each exclude null; with either
        // balance missing, neither banner renders.
        if (Reconciles == true)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "recon recon--ok");
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "recon__dot");
            builder.OpenComponent<Icon>(40);
            builder.AddComponentParameter(41, "Name", "check");
            builder.AddComponentParameter(42, "Size", 11d);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n            Balance reconciles: opening ");
            // The null-forgiving reads are sound here: Reconciles returns true only when both
            // balances are non-null.
            builder.AddContent(44, Money.Inr0(_opening!.Value));
            builder.AddContent(45, " + ");
            builder.AddContent(46, Money.Inr0(Credits));
            builder.AddMarkupContent(47, " credits − ");
            builder.AddContent(48, Money.Inr0(Debits));
            builder.AddContent(49, " debits = closing ");
            builder.AddContent(50, Money.Inr0(_closing!.Value));
            builder.CloseElement();
        }
        else if (Reconciles == false)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "recon recon--bad");
            builder.AddMarkupContent(53, "<span class=\"recon__dot\">!</span>\r\n            Off by ");
            // Shows the absolute gap, so a statement short by 50 and one over by 50 both read "Off
            // by" the same amount; the direction is not shown.
            builder.AddContent(54, Money.Inr0(Math.Abs(_opening!.Value + Credits - Debits - _closing!.Value)));
            builder.AddMarkupContent(55, ":\r\n            opening ");
            builder.AddContent(56, Money.Inr0(_opening.Value));
            builder.AddContent(57, " + ");
            builder.AddContent(58, Money.Inr0(Credits));
            builder.AddMarkupContent(59, " credits − ");
            builder.AddContent(60, Money.Inr0(Debits));
            builder.AddMarkupContent(61, " debits\r\n            doesn't reach closing ");
            builder.AddContent(62, Money.Inr0(_closing.Value));
            builder.AddMarkupContent(63, ". Adjust a row, the opening or the closing.\r\n        ");
            builder.CloseElement();
        }

        // Only extractor warnings that survived the filter above render here, each in its own box.
        if (warnings.Count > 0)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "review__warnings");
            foreach (string warning in warnings)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "review__warning");
                builder.AddContent(68, warning);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Account to save into.
        builder.AddMarkupContent(69, "<div class=\"section-label\">Save to account</div>\r\n    ");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "review__target");
        // AccountTarget receives the live _target and a read-only view of _accounts.
        // LoadAccountsAsync swaps in a new list, and the child gets that new reference on the next
        // render.
        builder.OpenComponent<AccountTarget>(72);
        builder.AddComponentParameter(73, "Choice", _target);
        builder.AddComponentParameter(74, "Accounts", (IReadOnlyList<AccountSummary>)_accounts);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\r\n\r\n    ");

        // Statement details, folded away by default.
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "review__toggle");
        // The lambda flips the flag, and the EventCallback bound to this component re-renders
        // afterwards, which adds or removes the details block.
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showDetails = !_showDetails));
        builder.AddAttribute(79, "aria-expanded", _showDetails);
        builder.OpenComponent<Icon>(80);
        builder.AddComponentParameter(81, "Name", _showDetails ? "chevron-down" : "chevron-right");
        builder.AddComponentParameter(82, "Size", 13d);
        builder.CloseComponent();
        builder.AddContent(83, " ");
        builder.AddContent(84, _showDetails ? "Hide statement details" : "Edit statement details");
        builder.CloseElement();

        if (_showDetails)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "review__details");

            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "field");
            builder.AddMarkupContent(89, "<label>Account holder</label>");
            builder.OpenElement(90, "input");
            builder.AddAttribute(91, "placeholder", "Name on the account");
            builder.AddAttribute(92, "value", BindConverter.FormatValue(_accountName, (CultureInfo?)null));
            // onchange binding writes the value when the input reports a committed change rather
            // than on every keystroke. SetUpdatesAttributeName keeps Blazor's copy of value in
            // step with what the browser holds.
            builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _accountName = value, _accountName, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\r\n            ");

            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "field");
            builder.AddMarkupContent(97, "<label>Account / card number</label>");
            builder.OpenElement(98, "input");
            builder.AddAttribute(99, "class", "num");
            builder.AddAttribute(100, "value", BindConverter.FormatValue(_accountNumber, (CultureInfo?)null));
            builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _accountNumber = value, _accountNumber, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(102, "\r\n            ");

            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "field");
            builder.AddMarkupContent(105, "<label>Bank</label>");
            builder.OpenElement(106, "input");
            builder.AddAttribute(107, "value", BindConverter.FormatValue(_bankName, (CultureInfo?)null));
            builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _bankName = value, _bankName, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n            ");

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "field");
            builder.AddMarkupContent(112, "<label>Branch</label>");
            builder.OpenElement(113, "input");
            builder.AddAttribute(114, "value", BindConverter.FormatValue(_branch, (CultureInfo?)null));
            builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _branch = value, _branch, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(116, "\r\n            ");

            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "field");
            builder.AddMarkupContent(119, "<label>IFSC</label>");
            builder.OpenElement(120, "input");
            builder.AddAttribute(121, "class", "num");
            builder.AddAttribute(122, "value", BindConverter.FormatValue(_ifsc, (CultureInfo?)null));
            builder.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _ifsc = value, _ifsc, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(124, "\r\n            ");

            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "field");
            builder.AddMarkupContent(127, "<label>Period start</label>");
            builder.OpenElement(128, "input");
            builder.AddAttribute(129, "type", "date");
            // Date inputs exchange yyyy-MM-dd in invariant culture, the format the HTML date input
            // uses. Changing a period bound re-checks every row's date against it on the next
            // render.
            builder.AddAttribute(130, "value", BindConverter.FormatValue(_periodStart, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => _periodStart = value, _periodStart, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(132, "\r\n            ");

            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "field");
            builder.AddMarkupContent(135, "<label>Period end</label>");
            builder.OpenElement(136, "input");
            builder.AddAttribute(137, "type", "date");
            builder.AddAttribute(138, "value", BindConverter.FormatValue(_periodEnd, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(139, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? value) => _periodEnd = value, _periodEnd, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n            ");

            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "field");
            builder.AddMarkupContent(143, "<label>Opening balance</label>");
            builder.OpenElement(144, "input");
            builder.AddAttribute(145, "class", "num");
            builder.AddAttribute(146, "type", "number");
            // Invariant culture keeps the decimal point as '.', the form a number input sends.
            // Editing either balance reruns the reconciliation on the next render.
            builder.AddAttribute(147, "value", BindConverter.FormatValue(_opening, CultureInfo.InvariantCulture));
            builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => _opening = value, _opening, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n            ");

            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "field");
            builder.AddMarkupContent(152, "<label>Closing balance</label>");
            builder.OpenElement(153, "input");
            builder.AddAttribute(154, "class", "num");
            builder.AddAttribute(155, "type", "number");
            builder.AddAttribute(156, "value", BindConverter.FormatValue(_closing, CultureInfo.InvariantCulture));
            builder.AddAttribute(157, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => _closing = value, _closing, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // Transactions: filter tabs, then the editable table.
        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "review__rowshead");
        builder.AddMarkupContent(160, "<span class=\"section-label\">Transactions</span>");
        // The filter tabs appear only while at least one row is flagged.
        if (FlaggedCount > 0)
        {
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "pill-tabs");
            builder.AddAttribute(163, "data-roving");
            builder.OpenElement(164, "button");
            builder.AddAttribute(165, "class", "pill-tab " + (!_onlyFlagged ? "active" : ""));
            builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _onlyFlagged = false));
            builder.AddContent(167, "All ");
            builder.AddContent(168, _rows.Count);
            builder.CloseElement();
            builder.AddMarkupContent(169, "\r\n                ");
            builder.OpenElement(170, "button");
            builder.AddAttribute(171, "class", "pill-tab " + (_onlyFlagged ? "active" : ""));
            builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _onlyFlagged = true));
            builder.AddMarkupContent(173, "Need a look · ");
            builder.AddContent(174, FlaggedCount);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(175, "\r\n    ");

        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "review__table-wrap");
        builder.OpenElement(178, "table");
        builder.AddAttribute(179, "class", "table");
        builder.AddMarkupContent(180, "<thead><tr><th>Date</th><th>Description</th><th class=\"num\">Debit</th><th class=\"num\">Credit</th><th class=\"num\">Balance</th>\r\n                    <th>Category</th>\r\n                    <th class=\"review__confhead\" title=\"A dot flags a row worth a second look before you commit\">Check</th><th></th></tr></thead>\r\n            ");
        builder.OpenElement(181, "tbody");
        // The foreach variable is fresh for each iteration, so each row's handlers below capture
        // and edit their own EditableRow.
        foreach (EditableRow row in _rows)
        {
            string? flag = RowFlag(row);
            // Under the flagged filter, rows that look complete are only hidden; they stay in
            // _rows, count in the totals and are committed.
            if (_onlyFlagged && flag is null) continue;

            builder.OpenElement(182, "tr");
            builder.AddAttribute(183, "class", flag is null ? "" : "review__row--flag");

            builder.OpenElement(184, "td");
            builder.OpenElement(185, "input");
            builder.AddAttribute(186, "type", "date");
            builder.AddAttribute(187, "value", BindConverter.FormatValue(row.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Uses the same yyyy-MM-dd invariant format as the period fields, so row dates and
            // period bounds compare as plain days in RowFlag.
            builder.AddAttribute(188, "onchange", EventCallback.Factory.CreateBinder(this, (DateOnly value) => row.Date = value, row.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(189, "\r\n                        ");

            builder.OpenElement(190, "td");
            builder.OpenElement(191, "input");
            builder.AddAttribute(192, "class", "review__desc");
            builder.AddAttribute(193, "value", BindConverter.FormatValue(row.Description, (CultureInfo?)null));
            // Editing a description can clear or raise its flag, for example by lengthening a
            // clipped narration past three characters.
            builder.AddAttribute(194, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => row.Description = value!, row.Description, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(195, "\r\n                        ");

            builder.OpenElement(196, "td");
            builder.AddAttribute(197, "class", "num");
            builder.OpenElement(198, "input");
            builder.AddAttribute(199, "class", "review__amt num");
            builder.AddAttribute(200, "type", "number");
            builder.AddAttribute(201, "value", BindConverter.FormatValue(row.Debit, CultureInfo.InvariantCulture));
            // Clearing the field stores null, which the totals and flags treat as zero; debit and
            // credit are kept as separate fields, each with its own input.
            builder.AddAttribute(202, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => row.Debit = value, row.Debit, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(203, "\r\n                        ");

            builder.OpenElement(204, "td");
            builder.AddAttribute(205, "class", "num");
            builder.OpenElement(206, "input");
            builder.AddAttribute(207, "class", "review__amt num");
            builder.AddAttribute(208, "type", "number");
            builder.AddAttribute(209, "value", BindConverter.FormatValue(row.Credit, CultureInfo.InvariantCulture));
            builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => row.Credit = value, row.Credit, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(211, "\r\n                        ");

            builder.OpenElement(212, "td");
            builder.AddAttribute(213, "class", "num");
            builder.OpenElement(214, "input");
            builder.AddAttribute(215, "class", "review__amt num");
            builder.AddAttribute(216, "type", "number");
            builder.AddAttribute(217, "value", BindConverter.FormatValue(row.Balance, CultureInfo.InvariantCulture));
            // RowFlag checks only whether a balance is present; reconciliation ignores running
            // balances and uses the statement's opening and closing with the summed debits and
            // credits.
            builder.AddAttribute(218, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? value) => row.Balance = value, row.Balance, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(219, "\r\n                        ");

            // Category: the select carries the value, the marker underneath says who chose it.
            builder.OpenElement(220, "td");
            builder.AddAttribute(221, "class", "review__cat");
            builder.OpenElement(222, "select");
            builder.AddAttribute(223, "class", "review__catsel");
            // Selected by value: a null category becomes the empty string, matching the
            // Uncategorized option.
            builder.AddAttribute(224, "value", row.CategoryId?.ToString() ?? "");
            // A plain change handler rather than a binder, because choosing a category also has to
            // reset Source through SetRowCategory.
            builder.AddAttribute(225, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ev => SetRowCategory(row, ev.Value?.ToString())));
            builder.OpenElement(226, "option");
            builder.AddAttribute(227, "value");
            builder.AddContent(228, "Uncategorized");
            builder.CloseElement();
            foreach ((CategoryDto category, string label) in Display.CategoryOptions(_categories))
            {
                builder.OpenElement(229, "option");
                builder.AddAttribute(230, "value", category.Id);
                builder.AddContent(231, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (SourceLabel(row.Source) is { } sourceLabel)
            {
                builder.OpenElement(232, "span");
                // The modifier class is the enum name in lower case, so Ai becomes
                // review__catsrc--ai to match the style block; Keyword has no modifier rule there
                // and keeps the base look.
                builder.AddAttribute(233, "class", "review__catsrc review__catsrc--" + row.Source.ToString().ToLowerInvariant());
                builder.AddAttribute(234, "title", SourceHint(row.Source));
                builder.AddContent(235, sourceLabel);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(236, "\r\n                        ");

            builder.OpenElement(237, "td");
            builder.AddAttribute(238, "class", "review__conf");
            builder.OpenElement(239, "span");
            builder.AddAttribute(240, "class", "review__dot " + (flag is null ? "review__dot--ok" : "review__dot--warn"));
            // The dot's tooltip carries the exact RowFlag message; the footer note points the
            // household here to find out why a row is flagged.
            builder.AddAttribute(241, "title", flag ?? "Looks complete");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(242, "\r\n                        ");

            builder.OpenElement(243, "td");
            builder.OpenElement(244, "button");
            builder.AddAttribute(245, "class", "review__del");
            builder.AddAttribute(246, "title", "Remove row");
            // Removes by reference, since EditableRow does not override equality. The row drops
            // out of the totals, flags and commit count on the re-render.
            builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rows.Remove(row)));
            builder.AddContent(248, "×");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        // Shown only when there are no rows at all, spanning all eight header columns; committing
        // with zero rows remains possible.
        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(249, "<tr><td colspan=\"8\" class=\"empty\">No transactions were extracted. Add rows or commit account details only.</td></tr>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(250, "\r\n    ");

        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "review__tablefoot");
        builder.OpenElement(253, "button");
        builder.AddAttribute(254, "class", "btn review__addrow");
        // AddRow appends a blank row dated at the period end, or today when no end is set. Having
        // no amount, it is flagged at once until the household fills it in.
        builder.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
        builder.AddContent(256, "+ Add row");
        builder.CloseElement();
        // Example: one flagged row reads "1 row need a look", and three read "3 rows need a look".
        if (FlaggedCount > 0)
        {
            builder.OpenElement(257, "span");
            builder.AddAttribute(258, "class", "review__flagnote");
            builder.AddContent(259, FlaggedCount);
            builder.AddContent(260, " row");
            builder.AddContent(261, FlaggedCount == 1 ? "" : "s");
            builder.AddMarkupContent(262, " need a look — hover a dot to see why. Edit any cell to fix it.");
            builder.CloseElement();
        }
        // Null when there are no rows, so the note disappears for an empty statement.
        if (CategorySummary is { } summary)
        {
            builder.OpenElement(263, "span");
            builder.AddAttribute(264, "class", "review__catnote");
            builder.AddContent(265, summary);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(266, "\r\n\r\n    ");

        // Commit bar.
        builder.OpenElement(267, "div");
        builder.AddAttribute(268, "class", "review__actions");
        builder.OpenElement(269, "span");
        builder.AddAttribute(270, "class", "review__count");
        builder.AddContent(271, _rows.Count);
        builder.AddContent(272, " row");
        builder.AddContent(273, _rows.Count == 1 ? "" : "s");
        builder.AddMarkupContent(274, " · duplicates are skipped on commit · passwords are never stored in the database");
        builder.CloseElement();
        builder.AddMarkupContent(275, "\r\n        <div class=\"page-head__spacer\"></div>\r\n        ");
        builder.OpenElement(276, "button");
        builder.AddAttribute(277, "class", "btn btn--accent");
        // For an async handler, Blazor re-renders when CommitAsync first awaits and again when it
        // finishes, so "Saving…" and the disabled state show while the commit is in flight.
        builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitAsync));
        builder.AddAttribute(279, "disabled", _committing || !CanCommit);
        // Counts every row in _rows, not just those visible under the flagged filter.
        builder.AddContent(280, _committing
            ? "Saving…"
            : $"Commit {_rows.Count} transaction{(_rows.Count == 1 ? "" : "s")}");
        builder.CloseElement();
        builder.CloseElement();

        // Rendered below the commit bar and kept until the next attempt clears it.
        if (_error != null)
        {
            builder.OpenElement(281, "p");
            builder.AddAttribute(282, "class", "review__error");
            builder.AddContent(283, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(284, "\r\n\r\n");
        // The styles are written into the markup with the component. Class names assembled in
        // code, such as recon--ok, review__dot--warn and review__catsrc--ai, must keep matching
        // these selectors.
        builder.AddMarkupContent(285, """
            <style>
                .review { padding:0; overflow:hidden; }
                .review > .section-label, .review__details, .review__target, .review__newaccount,
                .review__warnings, .recon, .review__table-wrap, .review__tablefoot { margin-left:20px; margin-right:20px; }

                .review__head { display:flex; align-items:center; gap:14px; padding:16px 20px; border-bottom:1px solid var(--divider); }
                .review__mark { width:38px; height:38px; border-radius:11px; font-size:11px; }
                .review__id { min-width:0; }
                .review__title { display:flex; align-items:center; gap:6px; flex-wrap:wrap; font-family:var(--font-body);
                    font-size:14.5px; font-weight:700; color:var(--text-strong); margin:0; }
                .review__acct { font-size:11px; font-weight:500; color:var(--text-muted); }
                .review__meta { font-size:var(--step-xs); color:var(--text-tertiary); margin:2px 0 0; }
                .review__bal { display:flex; flex-direction:column; align-items:flex-end; gap:1px; flex-shrink:0; }
                .review__bal .num { font-size:13.5px; font-weight:600; color:var(--text-strong); }

                /* Reconciliation summary banner. */
                .recon { display:flex; align-items:center; gap:10px; border-radius:11px; padding:10px 14px;
                    font-size:var(--step-sm); margin-top:14px; line-height:1.45; }
                .recon--ok { background:var(--brand-050); border:1px solid var(--brand-100-border); color:var(--brand-500); }
                .recon--bad { background:var(--red-tint); border:1px solid var(--red-600); color:var(--red-600); }
                .recon__dot { display:grid; place-items:center; width:18px; height:18px; border-radius:50%; flex-shrink:0;
                    color:#fff; font-size:11px; font-weight:700; }
                .recon--ok .recon__dot { background:var(--brand-500); }
                .recon--bad .recon__dot { background:var(--red-600); }

                .review > .section-label { display:block; margin-top:16px; }
                .review__warnings { display:flex; flex-direction:column; gap:6px; margin-top:14px; }
                .review__warning { background:var(--gold-tint); border-left:3px solid var(--gold-600); color:var(--gold-text);
                    padding:8px 12px; border-radius:8px; font-size:var(--step-sm); }
                .review__details { display:grid; grid-template-columns:repeat(auto-fit, minmax(200px,1fr)); gap:0.2rem 1rem; margin-top:10px; margin-bottom:4px; }
                .review__target { margin-top:10px; }
                .review__toggle { display:inline-flex; align-items:center; gap:4px; margin:14px 20px 0; background:none; border:none; padding:0;
                    color:var(--text-muted); font-weight:600; font-size:var(--step-xs); cursor:pointer; font-family:var(--font-body); }
                .review__toggle:hover { color:var(--text-strong); }
                .review__rowshead { display:flex; align-items:center; justify-content:space-between; gap:10px; flex-wrap:wrap; margin:16px 20px 0; }

                .review__table-wrap { overflow-x:auto; margin-top:10px; }
                .review__desc { width:100%; min-width:200px; }
                .review__amt { width:110px; text-align:right; }
                .review__confhead { text-align:center; }
                .review__conf { text-align:center; }
                .review__dot { display:inline-block; width:8px; height:8px; border-radius:50%; cursor:help; }
                .review__dot--ok { background:var(--brand-500); }
                .review__dot--warn { background:var(--gold-600); }
                .review__row--flag { background:var(--gold-tint); }
                .review__del { background:none; border:none; color:var(--red-600); font-size:1.2rem; cursor:pointer; line-height:1; }
                .review__tablefoot { display:flex; align-items:center; gap:12px; flex-wrap:wrap; margin-top:10px; }

                /* Category cell: the select carries the value, the marker underneath says who chose it. */
                .review__cat { min-width:150px; }
                .review__catsel { width:100%; max-width:170px; }
                .review__catsrc { display:inline-block; margin-top:3px; padding:1px 6px; border-radius:var(--radius-xs);
                    font-size:var(--step-2xs); font-weight:600; letter-spacing:0.03em; text-transform:uppercase;
                    background:var(--surface-2); color:var(--text-muted); }
                /* Gold is the theme's editorial "look at this" accent — a machine guess is exactly that. */
                .review__catsrc--ai { background:var(--gold-tint); color:var(--gold-text); }
                /* The user's own decisions read in brand green. */
                .review__catsrc--rule, .review__catsrc--manual { background:var(--brand-050); color:var(--brand-500); }
                .review__catsrc--history { background:var(--surface-2); color:var(--text-tertiary); }
                .review__catnote { font-size:var(--step-xs); color:var(--text-tertiary); }
                .review__addrow { font-size:var(--step-sm); padding:6px 14px; }
                .review__flagnote { font-size:11px; color:var(--gold-text); }

                /* Commit bar: quiet strip, actions on the right. */
                .review__actions { display:flex; align-items:center; gap:10px; flex-wrap:wrap; margin-top:16px;
                    padding:14px 20px; border-top:1px solid var(--border-rail); background:var(--surface-2); }
                .review__count { color:var(--text-tertiary); font-size:12px; }
                .review__error { color:var(--red-600); font-weight:600; margin:0 20px 14px; font-size:var(--step-sm); }

                @media (max-width:760px){
                    .review__head { flex-wrap:wrap; }
                    .review__actions .btn { min-height:44px; }
                }
            </style>
            """);
    }

    // ---------- Lifecycle --------------------------------------------------------------

    protected override async Task OnInitializedAsync()
    {
        // OnInitializedAsync runs once per component instance, so these copies come from the first
        // Extracted value. Later edits land in these fields, never back in Extracted.
        _accountName = Extracted.AccountName;
        _accountNumber = Extracted.AccountNumber;
        // InstitutionCode stands in for a missing bank name, so the title and monogram show the
        // code, and the commit writes this value as BankName.
        _bankName = Extracted.BankName ?? Extracted.InstitutionCode;
        _branch = Extracted.Branch;
        _ifsc = Extracted.Ifsc;
        // The DateOnly bounds become DateTime at midnight for the date inputs; a missing bound
        // stays null.
        _periodStart = Extracted.PeriodStart?.ToDateTime(TimeOnly.MinValue);
        _periodEnd = Extracted.PeriodEnd?.ToDateTime(TimeOnly.MinValue);
        _opening = Extracted.OpeningBalance;
        _closing = Extracted.ClosingBalance;

        // Category and source are carried per row so the dropdown and marker open showing what the
        // guesser chose.
        _rows = Extracted.Transactions.Select(t => new EditableRow
        {
            Date = t.Date, Description = t.Description, Debit = t.Debit, Credit = t.Credit,
            Balance = t.Balance, CategoryId = t.CategoryId, Source = t.CategorySource,
        }).ToList();

        // Read once for the category dropdown.
        _categories = await Txns.ListCategoriesAsync(Session.HouseholdId);

        // The new-account name tries SuggestedName, then the extracted holder name, then the
        // extracted bank name, then a fixed fallback; InstitutionCode is not used here.
        _target.NewName = SuggestedName ?? Extracted.AccountName ?? Extracted.BankName ?? "New account";
        (_target.NewType, _target.NewAssetClass) = DefaultsFor(Extracted.AccountTypeHint);

        // Must finish before the target is chosen, because the preferred id is accepted only if it
        // appears in _accounts. Matching uses the extracted account number and institution code,
        // not the edited ones.
        await LoadAccountsAsync();

        // A lead's own account, where it still belongs to this household.
        if (PreferredAccountId is { } pref && _accounts.Any(a => a.Id == pref))
            _target.UseExisting(pref, PreferredIsAutoMatch);
        else if (await Accounts.FindMatchAsync(Session.HouseholdId, Extracted.AccountNumber,
                     Extracted.InstitutionCode) is { } match)
            _target.UseExisting(match, true); // Chosen because it is probably the same account
        else
            _target.UseNew(); // Never a silent duplicate — no match means a new account
    }

    /// <summary>
    /// Re-reads the account list from the service on each call, at initialization and after
    /// creating an account.
    /// </summary>
    private async Task LoadAccountsAsync()
    {
        // Every account of the household, so any of them can be picked as the target.
        IReadOnlyList<AccountSummary> all = await Accounts.ListAsync(Session.HouseholdId);
        // Copied into a new List, so AccountTarget is handed a new reference after each reload.
        _accounts = all.ToList();
    }

    // ---------- Editing ----------------------------------------------------------------

    private void AddRow() => _rows.Add(new EditableRow { Date = DateOnly.FromDateTime(_periodEnd ?? DateTime.Today) });

    // ---------- Commit -----------------------------------------------------------------

    private async Task CommitAsync()
    {
        // Clears any earlier error so a retry starts clean.
        _error = null;
        // Read by the render that Blazor runs at this method's first await, which shows the
        // disabled "Saving…" button.
        _committing = true;
        try
        {
            Guid accountId;
            // The new name is trimmed before creation, and the edited account number, not the
            // extracted one, becomes the masked number.
            if (_target.CreateNew)
            {
                // The account is created before the statement is committed; if the commit then
                // fails, the new account stays and becomes the choice, so a retry saves into it.
                accountId = await Accounts.CreateAsync(
                    Session.HouseholdId, _target.NewName.Trim(), _target.NewType, _target.NewAssetClass,
                    maskedNumber: _accountNumber, institutionCode: Extracted.InstitutionCode);
                // Reloading first puts the new account into _accounts so AccountTarget can show it
                // as the selected existing account.
                await LoadAccountsAsync();
                _target.UseExisting(accountId, autoMatched: false);
            }
            else if (_target.ExistingAccountId is { } id)
            {
                // An existing account chosen in the picker or preselected during initialization.
                accountId = id;
            }
            else
            {
                // The early return still passes through finally, so _committing is reset and the
                // button comes back.
                _error = "Choose an account to save into.";
                return;
            }

            // The household may have corrected anything — the committed snapshot is theirs.
            ExtractedStatement edited = Extracted with
            {
                AccountName = _accountName, AccountNumber = _accountNumber,
                BankName = _bankName, Branch = _branch, Ifsc = _ifsc,
                PeriodStart = _periodStart is { } s ? DateOnly.FromDateTime(s) : null,
                PeriodEnd = _periodEnd is { } e ? DateOnly.FromDateTime(e) : null,
                OpeningBalance = _opening,
                ClosingBalance = _closing,
                Transactions = _rows.Select(r => new ExtractedTransaction
            {
                Date = r.Date, Description = r.Description, Debit = r.Debit, Credit = r.Credit,
                Balance = r.Balance,
                // The category the household actually saw and chose, source included — so a
                // pick made here reads as theirs rather than as the guesser's work left unconfirmed.
                CategoryId = r.CategoryId, CategorySource = r.Source,
            }).ToList(),
            };

            // If this throws, nothing after it runs, so neither the passphrase nor the identity is
            // stored and OnCommitted is not raised.
            CommitReport report = await Commit.CommitAsync(ImportId, edited, accountId);

            // The passphrase arrives here, once the account is known.
            if (!string.IsNullOrEmpty(UsedPassword))
            {
                // Keyed by the resolved account id, which is why this waits until after account
                // creation and commit.
                await Secrets.SetAsync(accountId, UsedPassword);
            }

            // Remember how this account identifies itself on statements, so the next
            // statement for it is matched without asking.
            await Accounts.LearnIdentityAsync(
                Session.HouseholdId, accountId, _accountNumber, Extracted.InstitutionCode);

            // Inserted and skipped-duplicate counts come straight from the commit report.
            await OnCommitted.InvokeAsync(new ReviewOutcome(
                accountId, report.Inserted, report.DuplicatesSkipped, 0, 0));
        }
        catch (Exception ex)
        {
            // Only the message is kept and the exception is not rethrown, so the component stays
            // open with the edits intact for another attempt. A failure in the passphrase or
            // identity step also lands here, after the statement itself was committed.
            _error = ex.Message;
        }
        finally
        {
            // Runs on success, failure and the early return alike, re-enabling the commit button.
            _committing = false;
        }
    }

    /// <summary>
    /// Sensible defaults for a brand-new account: a card when the statement says so,
    /// otherwise a savings account.
    /// </summary>
    private static (AccountType Type, AssetClass Class) DefaultsFor(string? kindHint) =>
        kindHint == "CreditCard" ? (AccountType.CreditCard, AssetClass.Cash) : (AccountType.Savings, AssetClass.Cash);

    /// <summary>
    /// Mutable on purpose: bindings and handlers write straight into these properties, and
    /// reference identity lets closures and removal reach the right row.
    /// </summary>
    private sealed class EditableRow
    {
        /// <summary>
        /// Defaults to DateOnly's default value unless set; rows from the statement and rows from
        /// AddRow always set it.
        /// </summary>
        public DateOnly Date { get; set; }
        /// <summary>
        /// Starts empty for added rows, which RowFlag reports as an empty description once an
        /// amount is entered.
        /// </summary>
        public string Description { get; set; } = "";
        /// <summary>
        /// Null when not read or cleared; totals and flags treat null as zero.
        /// </summary>
        public decimal? Debit { get; set; }
        public decimal? Credit { get; set; }
        /// <summary>
        /// Only checked for presence; it never enters the reconciliation sum.
        /// </summary>
        public decimal? Balance { get; set; }

        /// <summary>The category shown in this row's dropdown — null renders as "Uncategorized".</summary>
        public Guid? CategoryId { get; set; }

        /// <summary>
        /// How <see cref="CategoryId"/> got its value, carried from <see cref="ExtractedTransaction"/>
        /// so the source marker under the dropdown can say "rule"/"AI"/"guess" until the
        /// household actually changes the category here — at which point it becomes
        /// <see cref="CategorySource.Manual"/> and the marker says "yours" instead.
        /// </summary>
        public CategorySource Source { get; set; }
    }
}
