/*
 * Renders the /insurance page: the household's policies with cover totals, category tabs and
 * cards, plus two ways to add a policy in a modal. OnInitializedAsync picks the starting mode from
 * the query string, subscribes to the person view and loads data through LoadAsync. LoadAsync
 * fetches the household list and totals, then narrows both to one person when the view has one
 * selected. BuildRenderTree reads the shared fields (_mode, _policies, _totals, _group) to choose
 * between a modal, a loading line, an empty state or the full list. Both add paths end in
 * OnSavedAsync, which returns to the list, reloads and opens the new policy's page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.Application.Insurance;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Pages;

/// <summary>Insurance policies — every cover the household holds, in one reviewable place.</summary>
[Route("/insurance")]
public class Insurance : ComponentBase, IDisposable
{
    /// <summary>
    /// Tab labels. "All" skips filtering; every other label is compared as an exact string with
    /// Display.InsuranceGroup(category), so a label that differs from what that method returns
    /// shows an empty grid. CoverByPerson's "Life" and "Health" arguments depend on the same
    /// strings.
    /// </summary>
    private static readonly string[] Groups = { "All", "Life", "Health", "General" };
    /// <summary>
    /// The selected tab. It is changed only by a tab click and is kept across reloads and person
    /// switches.
    /// </summary>
    private string _group = "All";

    /// <summary>
    /// Decides what appears under the page head. Upload and Manual replace the whole list area with
    /// a modal.
    /// </summary>
    private enum Mode
    {
        List,    // the household's policies
        Upload,  // add one from a policy PDF
        Manual   // add one by hand
    }

    /// <summary>
    /// Starts as List, the enum's default. It is changed by the query string, the add buttons,
    /// modal close or cancel, and OnSavedAsync.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// True only while AddManualAsync awaits the service. It is passed to PolicyReview as Busy.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null until the first load completes, which makes the render show "Loading policies…". When a
    /// person is selected it holds only that person's policies.
    /// </summary>
    private IReadOnlyList<PolicySummary>? _policies;
    /// <summary>
    /// The service's household totals, or figures recomputed in LoadAsync from the person's active
    /// policies. They are rendered only when _policies is non-empty.
    /// </summary>
    private CoverTotals _totals;

    [Inject] private Toasts Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private PersonView View { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private IInsurancePolicyService Policies { get; set; } = default!;

    /// <summary>Today — the reference point for upcoming premiums and review dates.</summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    protected override async Task OnInitializedAsync()
    {
        // "/insurance?upload=1" and "/insurance?manual=1" open straight into the matching add flow.
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(Nav.Uri).Query);
        // Only the exact value "1" counts. If both keys are present, upload takes precedence.
        if (query["upload"] == "1") _mode = Mode.Upload;
        else if (query["manual"] == "1") _mode = Mode.Manual;

        // Paired with the removal in Dispose. Without that removal the handler would keep
        // reloading after the page is gone.
        View.Changed += OnPersonChanged;
        await LoadAsync();
    }

    /// <summary>
    /// The event does not come from a Blazor UI callback, so the work is marshalled through
    /// InvokeAsync and StateHasChanged must be called by hand to re-render.
    /// </summary>
    private void OnPersonChanged() => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    public void Dispose() => View.Changed -= OnPersonChanged;

    /// <summary>
    /// Each call always starts from the household-wide list and totals, so switching back to the
    /// household restores the service's figures.
    /// </summary>
    private async Task LoadAsync()
    {
        var householdId = Session.HouseholdId;
        _policies = await Policies.ListAsync(householdId);
        _totals = await Policies.CoverTotalsAsync(householdId);

        // When the view names a person for this household, that value is matched against each
        // policy's MemberId. When it names no one, the household data stays unfiltered.
        if (View.For(householdId) is { } person)
        {
            // Only the policies this person holds.
            _policies = _policies.Where(p => p.MemberId == person).ToList();

            // The totals a person sees are their own cover.
            var owned = _policies.Where(p => p.IsActive).ToList();
            // Recomputed only from active policies. Life and health sum SumAssured with null
            // counted as 0; premium adds every active policy's AnnualPremium whatever its
            // category. Example: active life 10,000,000 (premium 12,000), active health 500,000
            // (premium 9,000) and lapsed life 2,000,000 give 10,000,000, 500,000, 21,000 and 2.
            _totals = new CoverTotals(
                owned.Where(p => p.Category.IsLife()).Sum(p => p.SumAssured ?? 0m),
                owned.Where(p => p.Category.IsHealth()).Sum(p => p.SumAssured ?? 0m),
                owned.Sum(p => p.AnnualPremium),
                owned.Count);
        }
    }

    /// <summary>The policies shown by the category tabs.</summary>
    private IEnumerable<PolicySummary> Visible => _policies!.Where(p =>
        _group == "All" || Display.InsuranceGroup(p.Category) == _group);

    /// <summary>Active cover in a category, split by the person who holds it.</summary>
    private string CoverByPerson(string group)
    {
        // A null SumAssured fails the "> 0" test, so uncovered policies drop out. Policies without
        // a member name pool under "Household". Groups appear in the order their first policy
        // appears in _policies. Example: two Life policies for one person, of 10,000,000 and
        // 5,000,000, become one entry showing Money.Compact(15,000,000).
        var byPerson = (_policies ?? Array.Empty<PolicySummary>())
            .Where(p => p.IsActive && Display.InsuranceGroup(p.Category) == group && p.SumAssured > 0)
            .GroupBy(p => p.MemberName ?? "Household")
            .Select(g => $"{g.Key} {Money.Compact(g.Sum(p => p.SumAssured ?? 0m))}")
            .ToList();
        // Entries are joined with a middle dot, such as "A … · Household …".
        return byPerson.Count == 0 ? "No cover recorded" : string.Join(" · ", byPerson);
    }

    /// <summary>The next premium due across the household, e.g. " · next ₹2,375 on 11 Oct".</summary>
    private string NextPremium
    {
        get
        {
            // Takes the earliest due date among active policies, including dates already past; on
            // a tie, the first such policy in the list wins. With none, the result is "". The
            // leading " · " lets it follow the active-policy count directly.
            var next = (_policies ?? Array.Empty<PolicySummary>())
                .Where(p => p.IsActive && p.NextPremiumDueDate is not null)
                .MinBy(p => p.NextPremiumDueDate);
            return next is null ? "" : $" · next {Money.Inr0(next.PremiumAmount)} on {next.NextPremiumDueDate:d MMM}";
        }
    }

    /// <summary>
    /// Counts come from _policies, so they are person-filtered when a person is selected. A single
    /// policy shows no active count. The subtitle is empty while loading.
    /// </summary>
    private string Subtitle => _policies is null
        ? ""
        : _policies.Count switch
        {
            0 => "Every cover the household holds, in one place.",
            1 => "1 policy",
            _ => $"{_policies.Count} policies · {_policies.Count(p => p.IsActive)} active"
        };

    // ---------- add flows ----------

    private async Task OnSavedAsync(Guid policyId)
    {
        // Switching to List first closes whichever modal was open before the reload and
        // navigation. This runs for both the PDF path (OnCommitted) and the manual path.
        _mode = Mode.List;
        Toasts.Show("Policy saved");
        await LoadAsync();
        // The relative path is resolved against the app's base URI, leading to the saved policy's
        // own page.
        Nav.NavigateTo($"insurance/{policyId}");
    }

    private async Task AddManualAsync(PolicyInput input)
    {
        // Set before the await so PolicyReview re-renders as busy. The finally resets it even when
        // AddAsync throws; the exception still propagates to the event callback.
        _busy = true;
        try
        {
            var id = await Policies.AddAsync(Session.HouseholdId, input);
            await OnSavedAsync(id);
        }
        finally
        {
            _busy = false;
        }
    }

    // ---------- presentation ----------

    /// <summary>The coloured square behind a policy's glyph.</summary>
    private static string TileClass(PolicySummary p) => !p.IsActive ? "" :
        p.Category.IsHealth() ? "tile--red" :
        p.Category.IsLife() ? "tile--green" : "tile--blue";

    /// <summary>
    /// Every value not listed falls through to "once".
    /// </summary>
    private static string FreqShort(PremiumFrequency f) => f switch
    {
        PremiumFrequency.Monthly => "/ mo",
        PremiumFrequency.Quarterly => "/ qtr",
        PremiumFrequency.HalfYearly => "/ half-year",
        PremiumFrequency.Yearly => "/ yr",
        _ => "once"
    };

    /// <summary>
    /// DayNumber subtraction gives whole calendar days. Examples: yesterday (-1) is bad, today (0)
    /// and 15 days ahead are warn, 16 days ahead is good.
    /// </summary>
    private static string NextChip(DateOnly date)
    {
        var days = date.DayNumber - Today.DayNumber;
        return days < 0 ? "chip--bad" : days <= 15 ? "chip--warn" : "chip--good";
    }

    /// <summary>
    /// Examples: -5 gives "5 days overdue", 45 gives "in 45 days", 61 gives the full date. The
    /// month text in the full date follows the current culture.
    /// </summary>
    private static string NextWords(DateOnly date)
    {
        var days = date.DayNumber - Today.DayNumber;
        return days switch
        {
            < -1 => $"{-days} days overdue",
            -1 => "yesterday",
            0 => "today",
            1 => "tomorrow",
            <= 60 => $"in {days} days",
            _ => date.ToString("d MMM yyyy")
        };
    }

    // ---------- markup ----------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants tied to each call site so the renderer can diff
        // consistently. New calls need fresh unique numbers, and numbers inside loops repeat on
        // purpose for each item.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "reveal");

        // page head
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-head");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-head__text");
        builder.AddMarkupContent(6, "<h1 class=\"page-title\">Insurance</h1>\r\n            ");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "page-sub");
        builder.AddContent(9, Subtitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        <div class=\"page-head__spacer\"></div>");
        // The add buttons exist only in List mode, so they disappear while a modal is open.
        if (_mode == Mode.List)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn ins-add-manual");
            // The EventCallback re-renders the component after the lambda runs, which opens the
            // modal.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _mode = Mode.Manual));
            builder.AddContent(14, "Add manually");
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n            ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "btn btn--accent ins-add-pdf");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _mode = Mode.Upload));
            builder.OpenComponent<Icon>(19);
            builder.AddComponentParameter(20, "Name", "file-up");
            builder.AddComponentParameter(21, "Size", 14d);
            builder.CloseComponent();
            builder.AddContent(22, " Add from PDF");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n    ");

        // Rendered in every mode. The Note function receives a person's name and returns the
        // caption shown with it.
        builder.OpenComponent<PersonSwitch>(24);
        builder.AddComponentParameter(25, "Note", new Func<string, string>(who => "Showing the policies " + who + " holds."));
        builder.CloseComponent();

        // The modes are checked before the loading and empty states, so a modal opened from the
        // query string appears even before policies have loaded.
        if (_mode == Mode.Upload)
        {
            builder.OpenComponent<Modal>(26);
            builder.AddComponentParameter(27, "Label", "Add a policy from its PDF");
            builder.AddComponentParameter(28, "OnClose", EventCallback.Factory.Create(this, () => _mode = Mode.List));
            builder.AddComponentParameter(29, "Width", "900px");
            // The modal's body is passed as a RenderFragment through the ChildContent attribute.
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<PolicyUpload>(31);
                // PolicyUpload reports the new policy's id, which goes straight into OnSavedAsync.
                content.AddComponentParameter(32, "OnCommitted", EventCallback.Factory.Create<Guid>(this, OnSavedAsync));
                content.AddComponentParameter(33, "OnCancel", EventCallback.Factory.Create(this, () => _mode = Mode.List));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_mode == Mode.Manual)
        {
            builder.OpenComponent<Modal>(34);
            builder.AddComponentParameter(35, "Label", "Add a policy");
            builder.AddComponentParameter(36, "OnClose", EventCallback.Factory.Create(this, () => _mode = Mode.List));
            builder.AddComponentParameter(37, "Width", "900px");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<PolicyReview>(39);
                // The manual path supplies no extracted draft, only a null one.
                content.AddComponentParameter(40, "Draft", (InsurancePolicyDraft?)null);
                // This value is captured at render time, so PolicyReview sees _busy change only
                // when this component re-renders.
                content.AddComponentParameter(41, "Busy", _busy);
                content.AddComponentParameter(42, "OnSave", EventCallback.Factory.Create<PolicyInput>(this, AddManualAsync));
                content.AddComponentParameter(43, "OnCancel", EventCallback.Factory.Create(this, () => _mode = Mode.List));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_policies is null)
        {
            // Shown only in List mode before LoadAsync has filled _policies.
            builder.AddMarkupContent(44, "<p class=\"empty\">Loading policies…</p>");
        }
        else if (_policies.Count == 0)
        {
            // Shown when the (possibly person-filtered) list is empty. It offers the same two add
            // paths as the head buttons.
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "card empty ins-empty");
            builder.AddMarkupContent(47, "<div class=\"empty__spark\">✦</div>\r\n            ");
            builder.AddMarkupContent(48, "<p>No policies yet. Drop in a policy PDF and the details are read for you, or add one by hand.</p>\r\n            ");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "ins-empty__btns");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn btn--accent");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _mode = Mode.Upload));
            builder.OpenComponent<Icon>(54);
            builder.AddComponentParameter(55, "Name", "file-up");
            builder.AddComponentParameter(56, "Size", 14d);
            builder.CloseComponent();
            builder.AddContent(57, " Add from PDF");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n                ");
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn");
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _mode = Mode.Manual));
            builder.AddContent(62, "Add manually");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // totals
            builder.OpenElement(63, "div");
            // Each card's big figure comes from _totals and its meta line from _policies. Both
            // reflect the selected person when there is one.
            builder.AddAttribute(64, "class", "ins-totals");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "card ins-total");
            builder.AddMarkupContent(67, "<span class=\"section-label\">Life cover</span>\r\n                ");
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "ins-total__fig num");
            builder.AddContent(70, Money.Compact(_totals.LifeCover));
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n                ");
            builder.OpenElement(72, "span");
            builder.AddAttribute(73, "class", "ins-total__meta");
            builder.AddContent(74, CoverByPerson("Life"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n            ");

            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "card ins-total");
            builder.AddMarkupContent(78, "<span class=\"section-label\">Health cover</span>\r\n                ");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "ins-total__fig num");
            builder.AddContent(81, Money.Compact(_totals.HealthCover));
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n                ");
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "ins-total__meta");
            builder.AddContent(85, CoverByPerson("Health"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(86, "\r\n            ");

            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "card ins-total");
            builder.AddMarkupContent(89, "<span class=\"section-label\">Premiums a year</span>\r\n                ");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "ins-total__fig num");
            builder.AddContent(92, Money.Compact(_totals.AnnualPremium));
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n                ");
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "ins-total__meta");
            // "1 active policy" versus "N active policies". NextPremium then appends the earliest
            // due premium, if any.
            builder.AddContent(96, _totals.ActivePolicies);
            builder.AddContent(97, " active ");
            builder.AddContent(98, _totals.ActivePolicies == 1 ? "policy" : "policies");
            builder.AddContent(99, NextPremium);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // category tabs
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "ins-tabs pill-tabs");
            builder.AddAttribute(102, "data-swipe-tabs");
            // Each iteration's group variable is captured separately, so every button sets its own
            // label.
            foreach (var group in Groups)
            {
                builder.OpenElement(103, "button");
                builder.AddAttribute(104, "class", "pill-tab " + (_group == group ? "active" : ""));
                builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _group = group));
                builder.AddContent(106, group);
                builder.CloseElement();
            }
            builder.CloseElement();

            // policy cards
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "ins-grid");
            // Visible applies the selected tab, so a tab can render an empty grid even though the
            // totals above show cover.
            foreach (var policy in Visible)
            {
                // The returned pair supplies a date (Item1), used for the chip colour and relative
                // wording, and a label (Item2). Nothing is shown when no event is returned.
                var next = policy.NextEvent(Today);
                builder.OpenElement(109, "a");
                builder.AddAttribute(110, "class", "card pol");
                // Each card is a link to the policy's own page, using the same relative path as
                // OnSavedAsync.
                builder.AddAttribute(111, "href", "insurance/" + policy.Id);

                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "pol__top");
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "tile " + TileClass(policy));
                builder.OpenComponent<Icon>(116);
                builder.AddComponentParameter(117, "Name", Display.InsuranceCategoryIcon(policy.Category));
                builder.AddComponentParameter(118, "Size", 15d);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(119, "\r\n                        ");
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "pol__id");
                builder.OpenElement(122, "b");
                builder.AddContent(123, policy.PlanName);
                builder.CloseElement();
                builder.AddMarkupContent(124, "\r\n                            ");
                builder.OpenElement(125, "i");
                builder.AddContent(126, policy.InsurerName ?? "Insurer not set");
                builder.AddMarkupContent(127, " · ");
                builder.AddContent(128, Display.InsuranceCategoryLabel(policy.Category));
                // The member suffix is added only when the policy has a member name.
                builder.AddContent(129, policy.MemberName is { } member ? " · " + member : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(130, "\r\n                        <div class=\"page-head__spacer\"></div>");
                // An inactive policy shows its status. An active one shows "Check details" only
                // when flagged NeedsReview; otherwise no chip appears.
                if (!policy.IsActive)
                {
                    builder.OpenElement(131, "span");
                    builder.AddAttribute(132, "class", "chip");
                    builder.AddContent(133, Display.PolicyStatusLabel(policy.Status));
                    builder.CloseElement();
                }
                else if (policy.NeedsReview)
                {
                    builder.AddMarkupContent(134, "<span class=\"chip chip--warn\">Check details</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(135, "\r\n                    ");

                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "pol__figs");
                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "class", "pol__fig");
                builder.OpenElement(140, "span");
                builder.AddAttribute(141, "class", "pol__k");
                builder.AddContent(142, Display.CoverLabel(policy.Category));
                builder.CloseElement();
                builder.AddMarkupContent(143, "\r\n                            ");
                builder.OpenElement(144, "span");
                builder.AddAttribute(145, "class", "pol__v num");
                // A null sum shows a dash; zero still goes through Money.Compact.
                builder.AddContent(146, policy.SumAssured is { } sum ? Money.Compact(sum) : "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(147, "\r\n                        ");
                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "pol__fig");
                builder.AddMarkupContent(150, "<span class=\"pol__k\">Premium</span>\r\n                            ");
                builder.OpenElement(151, "span");
                builder.AddAttribute(152, "class", "pol__v num");
                // A premium of zero or less shows a dash, but the frequency suffix is still
                // rendered beside it.
                builder.AddContent(153, policy.PremiumAmount > 0m ? Money.Inr0(policy.PremiumAmount) : "—");
                builder.AddContent(154, " ");
                builder.OpenElement(155, "small");
                builder.AddContent(156, FreqShort(policy.PremiumFrequency));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The next-event chip is shown only for active policies that have an upcoming
                // event.
                if (next is { } upcoming && policy.IsActive)
                {
                    builder.OpenElement(157, "div");
                    builder.AddAttribute(158, "class", "pol__next");
                    builder.OpenElement(159, "span");
                    builder.AddAttribute(160, "class", "chip " + NextChip(upcoming.Item1));
                    builder.AddContent(161, upcoming.Item2);
                    builder.AddMarkupContent(162, " · ");
                    builder.AddContent(163, NextWords(upcoming.Item1));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(164, "\r\n\r\n");
        // The style block is emitted as raw markup on every render, after the page's root element.
        builder.AddMarkupContent(165, Styles);
    }

    /// <summary>
    /// These rules style only the class names this page uses: the totals grid, the card grid,
    /// policy cards and the empty-state buttons.
    /// </summary>
    private const string Styles =
        "<style>\r\n" +
        "    .ins-totals { display:grid; grid-template-columns:repeat(auto-fit, minmax(180px, 1fr)); gap:14px; margin-bottom:16px; }\r\n" +
        "    .ins-total__fig { font-family:var(--font-display); font-size:2rem; line-height:1.05; color:var(--text-strong); margin-top:6px; }\r\n" +
        "    .ins-total__meta { font-size:var(--step-xs); color:var(--text-muted); }\r\n" +
        "    .ins-tabs { margin-bottom:14px; }\r\n" +
        "    .ins-grid { display:grid; grid-template-columns:repeat(auto-fill, minmax(300px, 1fr)); gap:14px; }\r\n" +
        "    .pol { display:flex; flex-direction:column; gap:12px; color:inherit; text-decoration:none;\r\n" +
        "        transition:border-color var(--transition), background var(--transition); }\r\n" +
        "    .pol:hover { border-color:var(--brand-500); background:var(--surface-2); }\r\n" +
        "    .pol__top { display:flex; align-items:center; gap:12px; }\r\n" +
        "    .pol__id { min-width:0; display:flex; flex-direction:column; }\r\n" +
        "    .pol__id b { font-size:13.5px; font-weight:600; color:var(--text-strong); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }\r\n" +
        "    .pol__id i { font-style:normal; font-size:var(--step-2xs); color:var(--text-muted); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }\r\n" +
        "    .pol__figs { display:flex; gap:22px; }\r\n" +
        "    .pol__fig { display:flex; flex-direction:column; }\r\n" +
        "    .pol__k { font-size:var(--step-2xs); text-transform:uppercase; letter-spacing:0.05em; color:var(--text-tertiary); }\r\n" +
        "    .pol__v { font-size:var(--step-lg); color:var(--text-strong); }\r\n" +
        "    .pol__v small { font-size:var(--step-2xs); color:var(--text-muted); font-family:var(--font-body); }\r\n" +
        "    .pol__next { display:flex; }\r\n" +
        "    .ins-empty__btns { display:flex; gap:10px; justify-content:center; margin-top:12px; flex-wrap:wrap; }\r\n" +
        "</style>";
}
