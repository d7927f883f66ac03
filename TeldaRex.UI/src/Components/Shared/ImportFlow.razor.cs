using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Accounts;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Batch;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// Import any number of statements into any number of accounts in one pass.
///
/// <para>
/// The phases are nested: many files → many accounts (matched by the number printed on the page) →
/// many statements each. Files are picked or dropped onto the page.
/// </para>
///
/// <para>
/// It reads everything, matches, and shows the result <b>before anything is saved</b>. Committing is
/// a single pass over the statements already read. A statement that needs a closer look drops into the
/// existing <see cref="ReviewStatement"/> / <see cref="EquityReview"/> screens and comes back here.
/// </para>
/// </summary>
public class ImportFlow : ComponentBase
{
    private enum Phase { Pick, Reading, Queue, Done }

    private enum FileState { Parsed, NeedsPassword, AlreadyImported, Failed, Policy }

    /// <summary>One file the user added — many of these.</summary>
    private sealed class FileItem
    {
        public required string FileName { get; init; }
        public required IngestFile File { get; init; }

        /// <summary>
        /// The file is classified again on every access; it decides between staging and reading.
        /// </summary>
        public bool IsBundle => StatementBundleStager.IsBundle(File);
        public FileState State { get; set; }
        public string? Message { get; set; }
        public string? UnlockedPassword { get; set; }
        public string PasswordInput { get; set; } = "";
        public List<BatchStatement> Statements { get; set; } = new();
    }

    /// <summary>One statement nested under its file. Carries its commit result once committed.</summary>
    private sealed class StatementItem
    {
        public required BatchStatement Statement { get; init; }
        public required FileItem File { get; init; }
        public ReviewOutcome? Outcome { get; set; }
        public string? Error { get; set; }
        public bool Committed => Outcome is not null;
    }

    /// <summary>One account the user holds — many statements, one choice, one card.</summary>
    private sealed class GroupItem
    {
        public required StatementGroup Group { get; init; }
        public required AccountTargetChoice Choice { get; init; }
        public required List<StatementItem> Items { get; init; }
        public bool IsEquity => Group.IsEquity;
        public bool AllCommitted => Items.All(i => i.Committed);

        /// <summary>True once the starting point has been applied to the account — commit or solo review.</summary>
        public bool BaselineApplied { get; set; }
    }

    /// <summary>A statement opened for solo review, together with its account group.</summary>
    private sealed record ReviewTarget(GroupItem Group, StatementItem Item);

    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnImported { get; set; }

    [Inject] private IAppPlatform Platform { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ImportHandoff Incoming { get; set; } = null!;
    [Inject] private InsuranceHandoff Handoff { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IAiExtractor Ai { get; set; } = null!;
    [Inject] private IStatementSecretStore Secrets { get; set; } = null!;
    [Inject] private IEquityCommitService EquityCommit { get; set; } = null!;
    [Inject] private IStatementCommitService Commit { get; set; } = null!;
    [Inject] private IAccountService AccountsSvc { get; set; } = null!;

    [Inject] private IStatementBundleStager Bundles { get; set; } = null!;
    [Inject] private IStatementIngestionService Ingestion { get; set; } = null!;

    private readonly List<FileItem> _files = new();

    private Phase _phase = Phase.Pick;
    private List<GroupItem> _groups = new();
    private List<AccountSummary> _accounts = new();
    private List<string> _savedPasswords = new();

    // The starting point of a bulk import: one date for everything, per-account overrides.
    private DateOnly? _cutoff;
    private readonly Dictionary<StatementAccountKey, DateOnly?> _cutoffOverrides = new();

    // A typed opening balance per account — used instead of the derived one when the user has one.
    private readonly Dictionary<StatementAccountKey, decimal?> _openingOverrides = new();

    private readonly Dictionary<StatementAccountKey, AccountTargetChoice> _choices = new();
    private readonly Dictionary<StatementAccountKey, Guid?> _matches = new();
    /// <summary>
    /// This is reference-keyed for the same reason as byStatement in RegroupAsync. A StatementItem
    /// and its commit outcome stay bound to the exact statement instance across regroups, so a
    /// committed item isn't recreated as pending when the queue is rebuilt.
    /// </summary>
    private readonly Dictionary<BatchStatement, StatementItem> _items =
        new(ReferenceEqualityComparer.Instance);

    private ReviewTarget? _reviewing;

    private bool _busy;
    private string? _error;
    private int _progressDone, _progressTotal;
    private int _dragDepth;

    // ------------------------------------------------------------ layout

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_reviewing is { } rv)
        {
            BuildReview(builder, rv);
        }
        else if (_phase == Phase.Pick)
        {
            BuildPick(builder);
        }
        else if (_phase == Phase.Reading)
        {
            BuildReading(builder);
        }
        else if (_phase == Phase.Queue)
        {
            BuildQueue(builder);
        }
        else if (_phase == Phase.Done)
        {
            BuildDone(builder);
        }

        // The style block is emitted after every phase, including review, so the classes exist
        // whichever screen renders.
        builder.AddMarkupContent(246, Styles);
    }

    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, double size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>One statement under review, with the way back to the batch above it.</summary>
    private void BuildReview(RenderTreeBuilder builder, ReviewTarget rv)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "imp-reviewhead");
        // A one-file, one-statement batch has no queue behind it, so "back" restarts from the
        // picker instead.
        if (IsSoloReview)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            AddIcon(builder, 5, "chevron-left", 14);
            builder.AddContent(8, " Choose another file");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn");
            // Going back leaves the statement uncommitted. The batch queue is rebuilt from the
            // same groups.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _reviewing = null; }));
            AddIcon(builder, 12, "chevron-left", 14);
            builder.AddContent(15, " Back to batch");
            builder.CloseElement();
        }

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "imp-reviewhead__name num");
        builder.AddContent(18, rv.Item.Statement.FileName);
        builder.CloseElement();
        builder.CloseElement();

        var onCommitted = EventCallback.Factory.Create<ReviewOutcome>(this, o => OnReviewedAsync(rv, o));
        if (rv.Item.Statement.IsEquity)
        {
            builder.OpenComponent<EquityReview>(19);
            builder.AddComponentParameter(20, "ImportId", rv.Item.Statement.ImportId);
            builder.AddComponentParameter(21, "Portfolio", rv.Item.Statement.Portfolio);
            builder.AddComponentParameter(22, "PreferredAccountId", rv.Group.Choice.ExistingAccountId);
            builder.AddComponentParameter(23, "PreferredIsAutoMatch", rv.Group.Choice.AutoMatched);
            builder.AddComponentParameter(24, "SuggestedName", rv.Group.Choice.NewName);
            builder.AddComponentParameter(25, "OnCommitted", onCommitted);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<ReviewStatement>(26);
            builder.AddComponentParameter(27, "ImportId", rv.Item.Statement.ImportId);
            builder.AddComponentParameter(28, "Extracted", ReviewRows(rv));
            builder.AddComponentParameter(29, "PreferredAccountId", rv.Group.Choice.ExistingAccountId);
            builder.AddComponentParameter(30, "PreferredIsAutoMatch", rv.Group.Choice.AutoMatched);
            builder.AddComponentParameter(31, "SuggestedName", rv.Group.Choice.NewName);
            builder.AddComponentParameter(32, "UsedPassword", rv.Item.File.UnlockedPassword);
            builder.AddComponentParameter(33, "OnCommitted", onCommitted);
            builder.CloseComponent();
        }
    }

    /// <summary>The drop zone with the file picker inside it.</summary>
    private void BuildPick(RenderTreeBuilder builder)
    {
        builder.OpenElement(34, "div");
        // The depth counts nested dragenter/dragleave pairs, so moving over child elements doesn't
        // flicker the highlight. It is clamped at zero in case a leave arrives unpaired.
        builder.AddAttribute(35, "class", "imp-drop " + (_dragDepth > 0 ? "imp-drop--over" : ""));
        builder.AddAttribute(36, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragDepth++; }));
        builder.AddAttribute(37, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragDepth = Math.Max(0, _dragDepth - 1); }));
        builder.AddEventPreventDefaultAttribute(38, "ondragover", true);
        // The drop itself is handled by the overlaid InputFile's change event, which also zeroes
        // the depth.
        builder.AddAttribute(39, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => { _dragDepth = 0; }));

        builder.OpenComponent<InputFile>(40);
        builder.AddComponentParameter(41, "class", "imp-drop__input");
        builder.AddComponentParameter(42, "multiple", true);
        builder.AddComponentParameter(43, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnDroppedAsync));
        builder.CloseComponent();

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "imp-drop__icon");
        AddIcon(builder, 47, "download", 26);
        builder.CloseElement();

        builder.AddMarkupContent(51, "<h2 class=\"imp-drop__title\">Add statements</h2>");
        builder.AddMarkupContent(52,
            "<p class=\"imp-drop__hint\">\n" +
            "            Bank, card or broker PDFs — one, or a whole folder's worth — or a <span class=\"num\">.wwjson</span>\n" +
            "            bundle of statements already extracted. Each is matched to an account by its own number and shown\n" +
            "            for review before anything is saved. Saved passwords are tried first.\n" +
            "        </p>");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "imp-drop__buttons");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "btn btn--accent");
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAsync));
        builder.AddAttribute(58, "disabled", _busy);
        AddIcon(builder, 59, "folder-open", 14);
        builder.AddContent(62, " ");
        builder.AddContent(63, _busy ? "Reading…" : "Choose files");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(65, "<p class=\"imp-drop__drophint\">or drop them here</p>");
        if (_error is not null)
        {
            builder.OpenElement(66, "p");
            builder.AddAttribute(67, "class", "import-error");
            builder.AddContent(68, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>A progress bar while the files are read.</summary>
    private void BuildReading(RenderTreeBuilder builder)
    {
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "card");

        builder.OpenElement(71, "span");
        builder.AddAttribute(72, "class", "section-label");
        builder.AddContent(73, "Reading ");
        builder.AddContent(74, _progressTotal);
        builder.AddContent(75, " file");
        builder.AddContent(76, _progressTotal == 1 ? "" : "s");
        builder.AddMarkupContent(77, "…");
        builder.CloseElement();

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "bar");
        builder.AddAttribute(81, "style", "margin-top:12px;");
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "bar__fill");
        builder.AddAttribute(84, "style", "width:" + Pct + "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(86, "p");
        builder.AddAttribute(87, "class", "imp-sub num");
        builder.AddContent(88, _progressDone);
        builder.AddContent(89, " / ");
        builder.AddContent(90, _progressTotal);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The batch: matched and new accounts, the files that need attention, and the commit button.</summary>
    private void BuildQueue(RenderTreeBuilder builder)
    {
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "imp-head");
        builder.OpenElement(93, "div");
        builder.OpenElement(94, "span");
        builder.AddAttribute(95, "class", "section-label");
        builder.AddMarkupContent(96, "Import · ");
        builder.AddContent(97, _files.Count);
        builder.AddContent(98, " file");
        builder.AddContent(99, _files.Count == 1 ? "" : "s");
        builder.CloseElement();
        builder.OpenElement(101, "p");
        builder.AddAttribute(102, "class", "imp-sub");
        builder.AddContent(103, QueueSummary);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(104, "<div class=\"page-head__spacer\"></div>");

        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "class", "btn");
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMoreAsync));
        builder.AddAttribute(108, "disabled", _busy);
        AddIcon(builder, 109, "plus", 13);
        builder.AddContent(112, " Add files");
        builder.CloseElement();

        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "class", "btn");
        builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddAttribute(117, "disabled", _busy);
        builder.AddContent(118, "Start over");
        builder.CloseElement();

        builder.OpenElement(120, "button");
        builder.AddAttribute(121, "class", "btn btn--accent");
        builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitAllAsync));
        // Any undecided target among pending accounts blocks the whole batch, not just that
        // account.
        builder.AddAttribute(123, "disabled", _busy || PendingCount == 0 || !AllTargetsDecided);
        builder.AddContent(124, _busy ? "Saving…" : CommitLabel);
        builder.CloseElement();
        builder.CloseElement();

        if (HasBundle)
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "ibase");
            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "ibase__head");

            builder.OpenElement(129, "span");
            builder.AddAttribute(130, "class", "tile tile--gold ibase__tile");
            AddIcon(builder, 131, "calendar", 15);
            builder.CloseElement();

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "ibase__text");
            builder.AddMarkupContent(137, "<b>Starting point</b>");
            builder.OpenElement(138, "i");
            builder.AddContent(139, BaselineSummary);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(140, "<div class=\"page-head__spacer\"></div>");

            builder.OpenElement(141, "label");
            builder.AddAttribute(142, "class", "ibase__field");
            builder.AddMarkupContent(143, "<span class=\"section-label\">Start from</span>");
            builder.OpenElement(144, "input");
            builder.AddAttribute(145, "class", "ibase__date");
            builder.AddAttribute(146, "type", "date");
            builder.AddAttribute(147, "value", _cutoff?.ToString("yyyy-MM-dd"));
            builder.AddAttribute(148, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCutoffChanged));
            builder.CloseElement();
            builder.CloseElement();

            if (_cutoff is not null)
            {
                builder.OpenElement(149, "button");
                builder.AddAttribute(150, "class", "btn ibase__clear");
                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCutoff));
                builder.AddContent(152, "Keep everything");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        if (MatchedGroups.Count > 0)
        {
            builder.AddMarkupContent(153, "<div class=\"section-label imp-section\">Matched to your accounts</div>");
            foreach (var g in MatchedGroups)
            {
                builder.AddContent(154, GroupCard(g));
            }
        }

        if (NewGroups.Count > 0)
        {
            builder.AddMarkupContent(155, "<div class=\"section-label imp-section\">New accounts</div>");
            foreach (var g in NewGroups)
            {
                builder.AddContent(156, GroupCard(g));
            }
        }

        if (AttentionFiles.Count > 0)
        {
            builder.AddMarkupContent(157, "<div class=\"section-label imp-section\">Needs attention</div>");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "imp-files");
            foreach (var f in AttentionFiles)
            {
                var (color, icon, label) = StatusOf(f);

                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "class", "ifile");
                builder.OpenElement(162, "div");
                builder.AddAttribute(163, "class", "ifile__row");

                builder.OpenElement(164, "span");
                builder.AddAttribute(165, "class", "tile " + color + " ifile__tile");
                builder.AddAttribute(166, "title", label);
                AddIcon(builder, 167, icon, 14);
                builder.CloseElement();

                builder.OpenElement(171, "div");
                builder.AddAttribute(172, "class", "ifile__meta");
                builder.OpenElement(173, "b");
                builder.AddAttribute(174, "title", f.FileName);
                builder.AddContent(175, f.FileName);
                builder.CloseElement();
                builder.OpenElement(177, "i");
                builder.AddContent(178, f.Message ?? label);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(179, "<div class=\"page-head__spacer\"></div>");

                if (f.State == FileState.NeedsPassword)
                {
                    builder.OpenElement(180, "input");
                    builder.AddAttribute(181, "type", "password");
                    builder.AddAttribute(182, "class", "ifile__pw");
                    builder.AddAttribute(183, "placeholder", "PDF password");
                    builder.AddAttribute(184, "onkeydown",
                        EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnPasswordKeyAsync(e, f)));
                    builder.AddAttribute(185, "value", BindConverter.FormatValue(f.PasswordInput));
                    builder.AddAttribute(186, "oninput",
                        EventCallback.Factory.CreateBinder(this, value => f.PasswordInput = value!, f.PasswordInput));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();

                    builder.OpenElement(188, "button");
                    builder.AddAttribute(189, "class", "btn ifile__act");
                    builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UnlockAsync(f)));
                    builder.AddAttribute(191, "disabled", _busy || string.IsNullOrEmpty(f.PasswordInput));
                    builder.AddContent(192, "Unlock");
                    builder.CloseElement();
                }
                else if (f.State == FileState.Policy)
                {
                    builder.OpenElement(193, "button");
                    builder.AddAttribute(194, "class", "btn btn--accent ifile__act ifile__policy");
                    builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenInInsurance(f)));
                    AddIcon(builder, 196, "shield", 13);
                    builder.AddContent(199, " Open in Insurance");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (_error is not null)
        {
            builder.OpenElement(200, "p");
            builder.AddAttribute(201, "class", "import-error");
            builder.AddContent(202, _error);
            builder.CloseElement();
        }
    }

    /// <summary>The summary once the batch is committed: one row per account that took something.</summary>
    private void BuildDone(RenderTreeBuilder builder)
    {
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "card");

        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "empty");
        builder.AddMarkupContent(207, "<div class=\"empty__spark\">&#10022;</div>");
        builder.AddMarkupContent(208, "<h2 style=\"font-size:var(--step-lg)\">Committed</h2>");
        builder.OpenElement(209, "p");
        builder.AddAttribute(210, "class", "num");
        builder.AddContent(211, DoneHeadline);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "imp-done");
        foreach (var g in _groups.Where(g => g.Items.Any(i => i.Committed)))
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "imp-done__row");

            builder.OpenElement(217, "span");
            builder.AddAttribute(218, "class", "tile tile--green");
            AddIcon(builder, 219, "check", 13);
            builder.CloseElement();

            builder.OpenElement(223, "b");
            builder.AddContent(224, AccountName(g));
            builder.CloseElement();

            builder.AddMarkupContent(225, "<span class=\"page-head__spacer\"></span>");

            builder.OpenElement(226, "span");
            builder.AddAttribute(227, "class", "num imp-done__fig");
            builder.AddContent(228, g.Items.Sum(i => i.Outcome?.Inserted ?? 0));
            builder.AddMarkupContent(229, " added · ");
            builder.AddContent(230, g.Items.Sum(i => i.Outcome?.DuplicatesSkipped ?? 0));
            builder.AddContent(231, " duplicates skipped");
            var before = g.Items.Sum(i => i.Outcome?.BeforeCutoff ?? 0);
            builder.AddContent(232, before > 0 ? $" · {before} before the starting point" : "");
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "imp-drop__buttons");
        builder.AddAttribute(236, "style", "margin-top:16px");
        builder.OpenElement(237, "button");
        builder.AddAttribute(238, "class", "btn btn--accent");
        builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddContent(240, "Import more");
        builder.CloseElement();
        builder.OpenElement(242, "button");
        builder.AddAttribute(243, "class", "btn");
        builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClose.InvokeAsync()));
        builder.AddMarkupContent(245, "Done — view transactions");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>One account's card: who it is, where it goes, its starting point and its statements.</summary>
    private RenderFragment GroupCard(GroupItem g) => builder =>
    {
        builder.OpenElement(247, "div");
        builder.AddAttribute(248, "class", "igroup");

        builder.OpenElement(249, "div");
        builder.AddAttribute(250, "class", "igroup__head");
        builder.OpenElement(251, "span");
        builder.AddAttribute(252, "class", "tile " + (g.IsEquity ? "tile--blue" : "tile--green") + " igroup__tile");
        builder.AddContent(253, Monogram(g.Group.InstitutionName));
        builder.CloseElement();

        builder.OpenElement(255, "div");
        builder.AddAttribute(256, "class", "igroup__id");
        builder.OpenElement(257, "b");
        builder.AddContent(258, g.Group.InstitutionName);
        builder.OpenElement(259, "span");
        builder.AddAttribute(260, "class", "num igroup__num");
        builder.AddContent(261, g.Group.AccountNumber);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(263, "i");
        builder.AddContent(264, GroupMeta(g));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(266, "div");
        builder.AddAttribute(267, "class", "igroup__target");
        builder.OpenComponent<AccountTarget>(268);
        builder.AddComponentParameter(269, "Choice", g.Choice);
        builder.AddComponentParameter(270, "Accounts", (IReadOnlyList<AccountSummary>)_accounts);
        builder.AddComponentParameter(271, "AllowKindEdit", !g.IsEquity);
        builder.AddComponentParameter(272, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
        builder.CloseElement();

        // The baseline line disappears once the account is fully committed, since later changes
        // would no longer be applied to it.
        if (HasBundle && !g.AllCommitted)
        {
            builder.AddContent(273, BaselineRow(g));
        }

        foreach (var it in g.Items)
        {
            var s = it.Statement;

            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "istmt " + (it.Committed ? "istmt--done" : ""));

            builder.OpenElement(276, "span");
            builder.AddAttribute(277, "class", "istmt__dot " + StatementDot(it));
            builder.AddAttribute(278, "title", StatementNote(it));
            builder.CloseElement();

            builder.OpenElement(280, "span");
            builder.AddAttribute(281, "class", "istmt__period");
            builder.AddContent(282, PeriodLabel(s));
            builder.CloseElement();

            builder.OpenElement(284, "span");
            builder.AddAttribute(285, "class", "istmt__meta");
            builder.AddContent(286, StatementNote(it));
            builder.CloseElement();

            // The file name is hidden only when the card holds one statement and it already reads
            // as the institution name.
            if (g.Items.Count > 1 || s.FileName != g.Group.InstitutionName)
            {
                builder.OpenElement(287, "span");
                builder.AddAttribute(288, "class", "istmt__file");
                builder.AddContent(289, s.FileName);
                builder.CloseElement();
            }

            builder.AddMarkupContent(290, "<span class=\"page-head__spacer\"></span>");

            if (it.Committed)
            {
                builder.OpenElement(291, "span");
                builder.AddAttribute(292, "class", "chip chip--good");
                builder.AddContent(293, it.Outcome!.Inserted);
                builder.AddContent(294, " added");
                builder.CloseElement();
            }
            else
            {
                if (it.Error is not null)
                {
                    builder.OpenElement(295, "span");
                    builder.AddAttribute(296, "class", "istmt__err");
                    builder.AddContent(297, it.Error);
                    builder.CloseElement();
                }

                builder.OpenElement(298, "button");
                builder.AddAttribute(299, "class", "btn istmt__act");
                builder.AddAttribute(300, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { _reviewing = new ReviewTarget(g, it); }));
                builder.AddContent(301, "Review");
                builder.CloseElement();

                // Split is offered only when the extractor supports multi-account splitting and is
                // enabled. Share-plan statements never get it.
                if (CanSplit && !s.IsEquity)
                {
                    builder.OpenElement(302, "button");
                    builder.AddAttribute(303, "class", "btn istmt__act");
                    builder.AddAttribute(304, "title", "This file holds more than one account — split it with AI");
                    builder.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SplitAsync(it)));
                    builder.AddAttribute(306, "disabled", _busy);
                    builder.AddContent(307, "Split");
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        foreach (var note in g.Group.ContinuityNotes)
        {
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "strip--gold igroup__note");
            AddIcon(builder, 310, "alert-triangle", 14);
            builder.AddContent(313, " ");
            builder.OpenElement(314, "span");
            builder.AddContent(315, note);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    // ------------------------------------------------------------ lifecycle

    /// <summary>Anything sent to the Import page from elsewhere is read on arrival — it's already gone from the handoff.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        // Take removes the handoff's file, so a later render or revisit won't read it twice.
        if (Incoming.Take() is { } file)
        {
            _busy = true;
            try { await ReadAsync(new List<IngestFile> { file }); }
            catch (Exception ex) { _error = ex.Message; }
            finally { _busy = false; StateHasChanged(); }
        }
    }

    // ------------------------------------------------------------ read a batch

    private int Pct => _progressTotal == 0 ? 0 : (int)(100.0 * _progressDone / _progressTotal);

    /// <summary>
    /// These lists are rebuilt on every access. They are cheap for a page-sized batch and always
    /// reflect the latest choice.
    /// </summary>
    private List<GroupItem> MatchedGroups => _groups.Where(g => !g.Choice.CreateNew).ToList();
    private List<GroupItem> NewGroups => _groups.Where(g => g.Choice.CreateNew).ToList();
    private List<FileItem> AttentionFiles => _files.Where(f => f.State != FileState.Parsed).ToList();
    private int PendingCount => _groups.Sum(g => g.Items.Count(i => !i.Committed));
    private bool AllTargetsDecided => _groups.Where(g => !g.AllCommitted).All(g => g.Choice.IsComplete);

    /// <summary>One file and one account — the case that should behave exactly like importing that one statement did.</summary>
    private bool IsSoloReview => _files.Count == 1 && _groups.Count == 1 && _groups[0].Items.Count == 1;

    private bool CanSplit => Ai is IMultiAccountAiExtractor { IsEnabled: true };

    private string CommitLabel
    {
        get
        {
            var accounts = _groups.Count(g => !g.AllCommitted);
            return $"Commit {PendingCount} statement{(PendingCount == 1 ? "" : "s")}" +
                   $" → {accounts} account{(accounts == 1 ? "" : "s")}";
        }
    }

    private string QueueSummary
    {
        get
        {
            var parts = new List<string>();
            var statements = _groups.Sum(g => g.Items.Count);
            if (statements > 0)
            {
                parts.Add($"{statements} statement{(statements == 1 ? "" : "s")} " +
                          $"across {_groups.Count} account{(_groups.Count == 1 ? "" : "s")}");
            }

            var needs = _files.Count(f => f.State == FileState.NeedsPassword);
            if (needs > 0) { parts.Add($"{needs} need{(needs == 1 ? "s" : "")} a password"); }

            var other = _files.Count(f => f.State is FileState.AlreadyImported or FileState.Failed or FileState.Policy);
            if (other > 0) { parts.Add($"{other} skipped"); }

            return string.Join(" · ", parts);
        }
    }

    private string DoneHeadline
    {
        get
        {
            var added = _groups.Sum(g => g.Items.Sum(i => i.Outcome?.Inserted ?? 0));
            var accounts = _groups.Count(g => g.Items.Any(i => i.Committed));
            return $"{added} transaction{(added == 1 ? "" : "s")} added across " +
                   $"{accounts} account{(accounts == 1 ? "" : "s")}";
        }
    }

    // ------------------------------------------------------------ the queue

    private async Task PickAsync()
    {
        _error = null;
        _busy = true;
        try
        {
            var picked = await Platform.PickFilesAsync("Choose statements");
            var files = new List<IngestFile>();
            foreach (var f in picked)
            {
                // The whole file is buffered in memory, because IngestFile carries the bytes.
                await using var stream = await f.OpenReadAsync();
                await using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                files.Add(new IngestFile(f.FileName, ms.ToArray()));
            }

            if (files.Count > 0)
            {
                await ReadAsync(files);
            }
        }
        catch (Exception ex)
        {
            _error = Describe(ex, "Couldn't open the file picker.");
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OnDroppedAsync(InputFileChangeEventArgs e)
    {
        _dragDepth = 0;
        _error = null;
        _busy = true;
        try
        {
            var files = new List<IngestFile>();
            // GetMultipleFiles throws past 100 files, and OpenReadStream throws past 64 MB per
            // file. Either error lands in _error and nothing from the drop is read.
            foreach (var f in e.GetMultipleFiles(100))
            {
                await using var stream = f.OpenReadStream(maxAllowedSize: 64 * 1024 * 1024);
                await using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                files.Add(new IngestFile(f.Name, ms.ToArray()));
            }

            if (files.Count > 0)
            {
                await ReadAsync(files);
            }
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

    private Task AddMoreAsync() => PickAsync();

    /// <summary>
    /// Turns any exception into a message the user can act on.
    ///
    /// <para>
    /// Keeping the exception's own message means a source that's down or refusing the call says
    /// <i>that</i>, so the next person knows whether to check their key or their network.
    /// </para>
    /// </summary>
    private static string Describe(Exception ex, string fallback) =>
        string.IsNullOrWhiteSpace(ex.Message) ? $"{fallback} ({ex.GetType().Name})" : ex.Message;

    /// <summary>
    /// Reads every file, groups the results by account, and moves to the queue.
    ///
    /// <para>
    /// This is the whole point of the page: after this returns, nothing is saved, but every number the
    /// user needs to decide — how many statements, into which accounts, what's missing — already exists.
    /// </para>
    ///
    /// <para>
    /// Adding more files later re-runs this on the ones just added and regroups the whole queue, so a
    /// statement from the same account joins the same card instead of making a new one.
    /// </para>
    /// </summary>
    private async Task ReadAsync(List<IngestFile> files)
    {
        // Accounts and saved passwords are loaded only for the first read. Files added later reuse
        // them, so accounts created meanwhile are picked up only by ResolveAccountAsync's own
        // re-fetch.
        var first = _files.Count == 0;
        _phase = Phase.Reading;
        _progressTotal = files.Count;
        _progressDone = 0;
        StateHasChanged();

        try
        {
            if (first)
            {
                var accountsResult = await AccountsSvc.ListAsync(Session.HouseholdId);
                _accounts = accountsResult.ToList();
                _savedPasswords = await LoadSavedPasswordsAsync();
            }

            foreach (var f in files)
            {
                var item = new FileItem { FileName = f.FileName, File = f };
                // Files are read one after another, not in parallel. That keeps _progressDone and the
                // password list consistent and the progress bar monotonic.
                await IngestIntoAsync(item, explicitPassword: null);
                _files.Add(item);
                _progressDone++;
                StateHasChanged();
            }

            await RegroupAsync();
        }
        catch
        {
            // Back to the screen the read started from, which shows the error the caller sets.
            _phase = first ? Phase.Pick : Phase.Queue;
            throw;
        }

        _phase = Phase.Queue;

        // One statement, one account: go straight to its review.
        if (IsSoloReview)
        {
            _reviewing = new ReviewTarget(_groups[0], _groups[0].Items[0]);
        }
    }

    /// <summary>
    /// Reads one file into the queue item — or stages a bundle into several.
    ///
    /// <para>
    /// A bundle carries statements already extracted, so there's nothing to read: its statements are
    /// taken from what the bundle stager produced.
    /// </para>
    /// </summary>
    private async Task IngestIntoAsync(FileItem item, string? explicitPassword)
    {
        if (item.IsBundle)
        {
            await StageBundleAsync(item);
            return;
        }

        // passwordInput stays null here. A typed password is passed as explicitPassword, so the
        // service can tell it apart from the saved ones.
        var result = await Ingestion.IngestAsync(
            item.File, passwordInput: null, Session.HouseholdId, explicitPassword, _savedPasswords);

        switch (result.Status)
        {
            case IngestionStatus.Staged:
                item.State = FileState.Parsed;
                item.Message = null;
                // The saved-password path keeps UnlockedPassword null. Only a typed password is
                // remembered on the file and later stored against the account.
                if (explicitPassword is not null)
                {
                    item.UnlockedPassword = explicitPassword;
                }
                // One statement now, but shaped as the same list a bundle yields — so everything
                // downstream treats both kinds identically.
                item.Statements = new List<BatchStatement>
                {
                    new(item.FileName, result.StatementImportId!.Value, result.Extracted,
                        Portfolio: result.Portfolio, item.UnlockedPassword),
                };
                break;

            // With no explicit password this means none of the saved passwords opened it either.
            case IngestionStatus.NeedsPassword:
                item.State = FileState.NeedsPassword;
                item.Message = explicitPassword is null ? "Password-protected" : "That password didn't open it.";
                break;

            case IngestionStatus.AlreadyImported:
                item.State = FileState.AlreadyImported;
                item.Message = "Already imported.";
                break;

            case IngestionStatus.InsurancePolicy:
                item.State = FileState.Policy;
                item.Message = "This is an insurance policy, not a statement.";
                // The password is kept here too, since OpenInInsurance passes it along with the
                // file.
                if (explicitPassword is not null)
                {
                    item.UnlockedPassword = explicitPassword;
                }
                break;

            default:
                item.State = FileState.Failed;
                item.Message = result.Message ?? "Couldn't read this file.";
                break;
        }
    }

    /// <summary>
    /// Stages a bundle's statements into the batch.
    ///
    /// <para>
    /// What comes back is the same as for an ordinary file: some statements, matched to accounts
    /// by the identity on the page, or one of the reasons a whole bundle can't be taken.
    /// </para>
    /// </summary>
    private async Task StageBundleAsync(FileItem item)
    {
        var staged = await Bundles.StageAsync(item.File, Session.HouseholdId);
        // The stager's message is copied for every status. A success message then shows nowhere,
        // because parsed files are not in the attention list.
        item.Message = staged.Message;
        switch (staged.Status)
        {
            case IngestionStatus.Staged:
                item.State = FileState.Parsed;
                item.Statements = staged.Statements
                    .Select(s => new BatchStatement(s.Label, s.ImportId, s.Extracted, s.Portfolio))
                    .ToList();
                break;
            case IngestionStatus.AlreadyImported:
                item.State = FileState.AlreadyImported;
                break;
            default:
                item.State = FileState.Failed;
                break;
        }
    }

    /// <summary>
    /// Whether a bundle is among the staged files — the call that the starting-point choice and the
    /// continuity notes are for. Without one, both would appear on every bank-PDF import, where they
    /// have nothing to act on.
    /// </summary>
    private bool HasBundle =>
        _files.Any(f => f.IsBundle && f.State == FileState.Parsed);

    /// <summary>The starting point as a planner sees it — the common date is the default, per account overrides it.</summary>
    private BaselineOptions Baseline =>
        new(_cutoff, _cutoffOverrides, _openingOverrides);

    private AccountBaseline BaselineOf(GroupItem g) => BaselinePlanner.For(g.Group, Baseline);

    /// <summary>
    /// One line for the whole batch: how many rows survive and whether the rest folds in.
    ///
    /// <para>
    /// Computed per account, because two accounts in one batch can have different starting points.
    /// </para>
    /// </summary>
    private string BaselineSummary
    {
        get
        {
            // Committed accounts drop out of the counts, so the summary only describes what the
            // commit button would still save.
            var rows = _groups.Where(g => !g.AllCommitted).Select(BaselineOf).ToList();
            var kept = rows.Sum(b => b.KeptCount);
            var folded = rows.Sum(b => b.CollapsedCount);

            // A per-account date alone counts as set even when the common date is empty.
            var anySet = _cutoff is not null || _cutoffOverrides.Values.Any(v => v is not null);
            return anySet
                ? $"{kept} row{(kept == 1 ? "" : "s")} kept · {folded} before the starting point folded into opening balances"
                : $"Importing every row ({kept}). Pick a date to start each account from its balance that day.";
        }
    }

    private void OnCutoffChanged(ChangeEventArgs e) =>
        _cutoff = DateOnly.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var d) ? d : null;

    private void ClearCutoff()
    {
        _cutoff = null;
        _cutoffOverrides.Clear();
        _openingOverrides.Clear();
    }

    private void OnGroupCutoffChanged(GroupItem g, ChangeEventArgs e)
    {
        // An unparsable or cleared date stores null, not a removal. That account then has no
        // cutoff even when a common one is set, and "Use the common date" stays visible.
        _cutoffOverrides[g.Group.Key] = DateOnly.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var d) ? d : null;

        // A new date drops the opening balance typed for the old one.
        _openingOverrides.Remove(g.Group.Key);
    }

    /// <summary>Sets one account's opening balance — empty returns it to the one derived from its statement.</summary>
    private void OnOpeningChanged(GroupItem g, ChangeEventArgs e)
    {
        // Empty, unparsable or locale-formatted input such as "1.234,50" drops the typed balance.
        // The account returns to its derived opening rather than keeping a stale number.
        if (decimal.TryParse(e.Value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
        {
            _openingOverrides[g.Group.Key] = v;
        }
        else
        {
            _openingOverrides.Remove(g.Group.Key);
        }
    }

    private void UseGlobalCutoff(GroupItem g)
    {
        _cutoffOverrides.Remove(g.Group.Key);
        _openingOverrides.Remove(g.Group.Key);
    }

    /// <summary>
    /// The two things deciding where a bank account starts, side by side: the date and the opening
    /// balance on it, with the counts of rows kept and folded.
    /// </summary>
    private RenderFragment BaselineRow(GroupItem g) => builder =>
    {
        var baseline = BaselineOf(g);
        // This is true even when the stored override is null, i.e. the user cleared the account's
        // date.
        var perAccount = _cutoffOverrides.ContainsKey(g.Group.Key);

        builder.OpenElement(316, "div");
        builder.AddAttribute(317, "class", "igroup__base");

        if (baseline.IsEquity)
        {
            // A share plan has no balance to start from and no running statement to trim — every
            // lot keeps its own date and cost, so there's nothing to choose here.
            builder.OpenComponent<Icon>(318);
            builder.AddComponentParameter(319, "Name", "layers");
            builder.AddComponentParameter(320, "Size", 13.0);
            builder.CloseComponent();
            builder.AddContent(321, " ");
            builder.OpenElement(322, "span");
            builder.AddAttribute(323, "class", "igroup__counts");
            builder.AddContent(324, $"All {baseline.KeptCount} lots kept — a share plan's lots import with their own dates and cost.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(327, "label");
            builder.AddContent(328, "From ");
            builder.OpenElement(329, "input");
            builder.AddAttribute(330, "class", "igroup__cutoff");
            builder.AddAttribute(331, "type", "date");
            builder.AddAttribute(332, "value",
                baseline.Cutoff?.ToString("yyyy-MM-dd"));
            builder.AddAttribute(333, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnGroupCutoffChanged(g, e)));
            builder.CloseElement();
            builder.CloseElement();

            if (baseline.Trims)
            {
                builder.OpenElement(334, "label");
                builder.AddMarkupContent(335, "\n                        opening\n                        ");
                builder.OpenElement(336, "input");
                builder.AddAttribute(337, "class", $"igroup__opening num {(baseline.OpeningIsAuto ? "" : "igroup__opening--typed")}");
                builder.AddAttribute(338, "inputmode", "decimal");
                // The input shows at most two decimals, so a derived 1234.567 reads as 1234.57.
                // The value applied is the unrounded one from the planner.
                builder.AddAttribute(339, "value", baseline.OpeningBalance?.ToString("0.##", CultureInfo.InvariantCulture));
                builder.AddAttribute(340, "placeholder", "balance on the day");
                builder.AddAttribute(341, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnOpeningChanged(g, e)));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(342, "\n                    ");
                builder.OpenElement(343, "span");
                builder.AddAttribute(344, "class", "igroup__counts");
                builder.OpenElement(345, "b");
                builder.AddContent(346, baseline.KeptCount);
                builder.CloseElement();
                builder.AddContent(347, " kept · ");
                builder.OpenElement(348, "b");
                builder.AddContent(349, baseline.CollapsedCount);
                builder.CloseElement();
                builder.AddContent(350, " before the start folded into the opening");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(351, "span");
                builder.AddAttribute(352, "class", "igroup__counts");
                builder.AddContent(353, "every row kept (");
                builder.OpenElement(354, "b");
                builder.AddContent(355, baseline.KeptCount);
                builder.CloseElement();
                builder.AddContent(356, ")");
                builder.CloseElement();
            }

            if (perAccount)
            {
                builder.OpenElement(357, "button");
                builder.AddAttribute(358, "class", "igroup__reset");
                builder.AddAttribute(359, "onclick", EventCallback.Factory.Create(
                    this, () => UseGlobalCutoff(g)));
                builder.AddContent(360, "Use the common date");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    };

    /// <summary>The statement as it will be committed — trimmed to the account's starting point.</summary>
    private ExtractedStatement ReviewRows(ReviewTarget rv)
    {
        var original = rv.Item.Statement.Extracted;
        var baseline = BaselineOf(rv.Group);
        // Without a trim the statement goes to review exactly as extracted.
        if (!baseline.Trims)
        {
            return original;
        }
        // Review sees only rows on or after the cutoff, matching what the queue's commit would
        // keep. The cutoff day itself is kept.
        return original with
        {
            Transactions = original.Transactions.Where(t => t.Date >= baseline.Cutoff!.Value).ToList(),
        };
    }

    /// <summary>
    /// Applies an account's starting point once, the first time it's committed — before the
    /// statements go in, so the opening balance is already there when the trimmed rows land on it.
    ///
    /// <para>
    /// Only when the starting point actually trims: a set balance for an account that imports every
    /// row has nothing above it to collapse into.
    /// </para>
    /// </summary>
    private async Task EnsureBaselineAsync(GroupItem g, Guid accountId)
    {
        // BaselineApplied is set even when nothing was written. A later change to the date or
        // opening balance after the first commit is therefore never applied to that account.
        if (g.BaselineApplied || !HasBundle)
        {
            return; // not a bundle: the starting point only applies to bundle imports
        }

        var baseline = BaselineOf(g);
        // Both a trimming cutoff and a known opening balance are needed. A trimmed account with no
        // derived or typed balance gets no baseline written, but its rows are still cut at the
        // cutoff.
        if (baseline.Trims && baseline.OpeningBalance is { } opening)
        {
            await Commit.ApplyBaselineAsync(accountId, baseline.Cutoff!.Value, opening);
        }

        g.BaselineApplied = true;
    }

    /// <summary>Sends an insurance policy to the Insurance page, with the password that opened it.</summary>
    private void OpenInInsurance(FileItem f)
    {
        Handoff.Set(f.File.Content, f.FileName, f.UnlockedPassword);
        Nav.NavigateTo("insurance?upload=1");
    }

    private async Task OnPasswordKeyAsync(KeyboardEventArgs e, FileItem f)
    {
        if (e.Key == "Enter" && !string.IsNullOrEmpty(f.PasswordInput)) { await UnlockAsync(f); }
    }

    /// <summary>
    /// Tries the password on the file, and quietly on the others still locked — banks reuse one
    /// statement password across an account's statements, so solving one usually solves them all.
    ///
    /// <para>
    /// Exceptions are caught as well as the status, so a failure shows its message instead of
    /// leaving the button spinning.
    /// </para>
    /// </summary>
    private async Task UnlockAsync(FileItem f)
    {
        if (string.IsNullOrEmpty(f.PasswordInput)) { return; }

        _busy = true;
        try
        {
            var password = f.PasswordInput;
            await IngestIntoAsync(f, password);
            if (f.State == FileState.Parsed)
            {
                // The working password joins the saved list for this session, so files added later
                // try it too. It is persisted only per account at commit time.
                _savedPasswords.Add(password);
                // Each other locked file is retried with this password as an explicit one. A miss
                // just rewrites that file's message to "That password didn't open it."
                foreach (var other in _files.Where(o => o != f && o.State == FileState.NeedsPassword))
                {
                    await IngestIntoAsync(other, password);
                }

                // Regrouping only happens on success; a wrong password leaves the groups as they
                // were.
                await RegroupAsync();
            }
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

    /// <summary>
    /// Asks the AI to split a file that holds more than one account, and replaces the file's
    /// statements with what it returns.
    /// </summary>
    private async Task SplitAsync(StatementItem it)
    {
        _busy = true;
        _error = null;
        try
        {
            try
            {
                var f = it.File;
                var res = await Ingestion.IngestSplitAsync(f.File, Session.HouseholdId, f.UnlockedPassword, _savedPasswords);

                // A success with zero statements falls through to the inline error, the same as a
                // failure status. An exception goes to the page-wide error instead.
                if (res.Status == IngestionStatus.Staged && res.Statements.Count > 0)
                {
                    // All statements the file yielded are replaced, not just the one clicked.
                    // Every split statement shares the file's single import id and carries the
                    // file name as its label.
                    f.Statements = res.Statements
                        .Select(s => new BatchStatement(f.FileName, res.ImportId!.Value, s, null, f.UnlockedPassword))
                        .ToList();
                    await RegroupAsync();
                    return;
                }

                it.Error = res.Message ?? "AI split didn't return multiple accounts.";
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Groups every statement across all files by account, and gives each group a target choice —
    /// reusing one already made for the same account.
    ///
    /// <para>
    /// This is why many files fit one batch: a user with four accounts holds four statements, and
    /// they should end up as four cards with their transactions filed under each — not one card per
    /// file, or all four statements in one.
    /// </para>
    /// </summary>
    private async Task RegroupAsync()
    {
        var all = _files
            .SelectMany(f => f.Statements.Select(s => (File: f, Statement: s)))
            .ToList();

        // This is keyed by reference, not by record equality. Two byte-identical statements from
        // different files must each map back to their own file, or one would lose its password and
        // its split.
        var byStatement = all.ToDictionary(x => (object)x.Statement, x => x.File, ReferenceEqualityComparer.Instance);
        var groups = new List<GroupItem>();

        foreach (var g in StatementBatchGrouper.Group(all.Select(x => x.Statement)))
        {
            // A choice already made for this account key is kept untouched. Regrouping after
            // adding files never overrides what the user picked on the card.
            if (!_choices.TryGetValue(g.Key, out var choice))
            {
                choice = new AccountTargetChoice { NewName = g.SuggestedName };
                choice.NewType = g.SuggestedKind.Type;
                choice.NewAssetClass = g.SuggestedKind.Asset;

                // Looked up once per account, not per file: four files from the same account are one
                // account, and asking again for each would only risk disagreeing with itself.
                if (!_matches.TryGetValue(g.Key, out var match))
                {
                    match = await AccountsSvc.FindMatchAsync(Session.HouseholdId, g.AccountNumber, g.InstitutionCode);
                    _matches[g.Key] = match;
                }

                // Only point at an account that still exists — the identity table can name one whose
                // account has since been removed, and that must not become a dangling target.
                if (match is { } id && _accounts.Any(a => a.Id == id))
                {
                    choice.UseExisting(id, autoMatched: true);
                }
                else
                {
                    choice.UseNew();
                }

                _choices[g.Key] = choice;
            }

            var items = g.Statements.Select(s =>
            {
                // Existing items are reused so Outcome and Error survive a regroup caused by an
                // unlock, a split or added files.
                if (!_items.TryGetValue(s, out var existing))
                {
                    existing = new StatementItem { Statement = s, File = byStatement[s] };
                    _items[s] = existing;
                }
                return existing;
            }).ToList();

            groups.Add(new GroupItem { Group = g, Choice = choice, Items = items });
        }

        // The whole list is swapped in at the end, so a render during the awaits above still sees
        // the previous, consistent grouping.
        _groups = groups;
    }

    // ------------------------------------------------------------ commit

    /// <summary>
    /// Saves every account still pending and all its statements, even when one fails.
    ///
    /// <para>
    /// A failure is recorded on the statements it affects and the rest of the batch carries on.
    /// </para>
    /// </summary>
    private async Task CommitAllAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            foreach (var g in _groups.Where(g => !g.AllCommitted).ToList())
            {
                Guid accountId;
                try { accountId = await ResolveAccountAsync(g); }
                catch (Exception ex)
                {
                    foreach (var item in g.Items.Where(i => !i.Committed)) { item.Error = ex.Message; }
                    continue;
                }

                // The opening balance is set once, per account — not per statement, which would
                // re-anchor mid-batch — and before any row lands, so the trimmed ones collapse into it.
                try { await EnsureBaselineAsync(g, accountId); }
                catch (Exception ex)
                {
                    foreach (var item in g.Items.Where(i => !i.Committed)) { item.Error = ex.Message; }
                    continue;
                }

                foreach (var it in g.Items.Where(i => !i.Committed).ToList())
                {
                    try
                    {
                        // Error is cleared only on success. A statement that failed in an earlier
                        // pass and now commits stops showing the old message.
                        it.Outcome = await CommitOneAsync(it, accountId);
                        it.Error = null;
                    }
                    catch (Exception ex) { it.Error = ex.Message; }
                    // This re-renders after each statement, so the chips fill in one by one during
                    // a long commit.
                    StateHasChanged();
                }
            }

            // OnImported fires once per pass if anything at all is committed, including statements
            // committed in an earlier pass.
            if (_groups.Any(g => g.Items.Any(i => i.Committed)))
            {
                await OnImported.InvokeAsync();
            }

            // The batch is done once everything is committed and no file still waits for a password.
            if (_groups.All(g => g.AllCommitted) &&
                AttentionFiles.All(f => f.State != FileState.NeedsPassword))
            {
                _phase = Phase.Done;
            }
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

    /// <summary>Commits one statement into its (already-resolved) account, branching on kind.</summary>
    private async Task<ReviewOutcome> CommitOneAsync(StatementItem it, Guid accountId)
    {
        var s = it.Statement;
        ReviewOutcome outcome;
        // Found by scanning every group for this item, so it's linear in the batch size. It throws
        // if the item sits in no group, which can't happen while the item came from _groups in
        // CommitAllAsync.
        var g = _groups.First(x => x.Items.Contains(it));
        var baseline = HasBundle ? BaselineOf(g) : null;
        if (s.IsEquity)
        {
            // Keyed by the same import id as an ordinary statement's, so a re-import is refused
            // instead of writing the same lots in again.
            var report = await EquityCommit.CommitAsync(
                Session.HouseholdId, accountId, s.Portfolio!, importId: s.ImportId);
            outcome = new ReviewOutcome(accountId, report.Inserted, report.DuplicatesSkipped,
                report.SecuritiesCreated, 0);
        }
        else
        {
            var report = await Commit.CommitAsync(
                s.ImportId, s.Extracted, accountId, keepFrom: baseline is { Trims: true } ? baseline.Cutoff : null);
            outcome = new ReviewOutcome(accountId, report.Inserted, report.DuplicatesSkipped, 0, report.BeforeCutoff);
        }

        // The password that opened the file is stored against the account it landed in, so the
        // next import of that account's statements tries it without asking. A file opened by a
        // saved password keeps no UnlockedPassword, so nothing is written again for it.
        if (!string.IsNullOrEmpty(it.File.UnlockedPassword))
        {
            await Secrets.SetAsync(accountId, it.File.UnlockedPassword);
        }

        // This teaches the account its number and institution after every commit. The next
        // import's FindMatchAsync can then auto-match even accounts the user picked by hand.
        await AccountsSvc.LearnIdentityAsync(
            Session.HouseholdId, accountId, s.AccountNumber, s.InstitutionCode);

        return outcome;
    }

    /// <summary>Creates the group's account the first time something is committed under it; later statements reuse it.</summary>
    private async Task<Guid> ResolveAccountAsync(GroupItem g)
    {
        // A group whose account was created earlier in this batch, or by a solo review, already
        // has ExistingAccountId. It is reused instead of being created twice.
        if (g.Choice.ExistingAccountId is { } id)
        {
            return id;
        }

        // This surfaces as the per-statement error through CommitAllAsync's catch. Normally the
        // commit button is already disabled by AllTargetsDecided.
        if (!g.Choice.CreateNew || string.IsNullOrWhiteSpace(g.Choice.NewName))
        {
            throw new InvalidOperationException("Choose an account to save into.");
        }

        var created = await AccountsSvc.CreateAsync(
            Session.HouseholdId, g.Choice.NewName.Trim(), g.Choice.NewType, g.Choice.NewAssetClass,
            maskedNumber: g.Group.AccountNumber, institutionCode: g.Group.InstitutionCode);

        // Re-fetch so this account shows up in the next group's "new account" choice and in the
        // existing-account picker on the same page.
        var fresh = await AccountsSvc.ListAsync(Session.HouseholdId);
        _accounts = fresh.ToList();
        // autoMatched false marks the account as chosen rather than found by number. This is the
        // same value a solo review uses for an account it created.
        g.Choice.UseExisting(created, autoMatched: false);
        return created;
    }

    /// <summary>
    /// A solo review finished — record its outcome and, if that filled the batch, move on.
    ///
    /// <para>
    /// Reviewing a statement commits it on its own, so when it was the last thing in the queue the
    /// page goes straight to the done screen rather than making the user find a commit button that
    /// has nothing left to do.
    /// </para>
    /// </summary>
    private async Task OnReviewedAsync(ReviewTarget rv, ReviewOutcome outcome)
    {
        rv.Item.Outcome = outcome;
        rv.Item.Error = null;

        // The account a solo review created is now a real one to put the rest of the batch into.
        if (rv.Group.Choice.ExistingAccountId != outcome.AccountId)
        {
            var fresh = await AccountsSvc.ListAsync(Session.HouseholdId);
            _accounts = fresh.ToList();
            rv.Group.Choice.UseExisting(outcome.AccountId, autoMatched: false);
        }

        // Before the queue's own commit runs: the review committed the statement, but the opening
        // balance is set here so the rows the queue lands afterwards collapse into it. Applying it
        // once, against the account row, is what stops the balance from being re-stamped per statement.
        if (!rv.Item.Statement.IsEquity)
        {
            await EnsureBaselineAsync(rv.Group, outcome.AccountId);
        }

        // The review is closed before OnImported runs, so the parent's reaction renders against
        // the queue, not the review screen.
        _reviewing = null;
        await OnImported.InvokeAsync();

        // This uses the same done rule as CommitAllAsync, so a review that commits the last
        // statement ends the batch the same way.
        if (_groups.All(g => g.AllCommitted) &&
            AttentionFiles.All(f => f.State != FileState.NeedsPassword))
        {
            _phase = Phase.Done;
        }
    }

    // ------------------------------------------------------------ helpers

    private static (string Color, string Icon, string Label) StatusOf(FileItem f) => f.State switch
    {
        FileState.NeedsPassword => ("tile--gold", "lock", "Password needed"),
        FileState.AlreadyImported => ("tile--red", "layers", "Already imported"),
        FileState.Failed => ("tile--red", "x", "Couldn't read"),
        FileState.Policy => ("tile--green", "shield", "Insurance policy"),
        _ => ("tile--green", "check", "Parsed"),
    };

    private static string Monogram(string name)
    {
        var letters = new string(name.Where(char.IsLetter).ToArray());
        // Names with fewer than two letters, such as digits-only names, show "??". Otherwise the
        // first two letters are uppercased: "First Bank" gives "FI".
        return letters.Length >= 2 ? letters[..2].ToUpperInvariant() : "??";
    }

    private static string PeriodLabel(BatchStatement s)
    {
        var start = s.PeriodStart;
        var end = s.PeriodEnd;
        // With no end date the statement is "Undated" even if a start exists. A start alone is
        // never shown.
        if (end is null) { return "Undated"; }
        if (start is not null)
        {
            // A statement within one month reads as that month, not as a range.
            return start.Value.Year == end.Value.Year && start.Value.Month == end.Value.Month
                ? end.Value.ToString("MMM yyyy")
                : $"{start.Value:d MMM} – {end.Value:d MMM yyyy}";
        }

        return end.Value.ToString("MMM yyyy");
    }

    private static string GroupMeta(GroupItem g)
    {
        var parts = new List<string> { $"{g.Items.Count} statement{(g.Items.Count == 1 ? "" : "s")}" };

        if (g.Group.PeriodStart is { } from && g.Group.PeriodEnd is { } to)
        {
            parts.Add(from.Year == to.Year && from.Month == to.Month
                ? to.ToString("MMM yyyy")
                : $"{from:MMM yyyy} – {to:MMM yyyy}");
        }

        parts.Add(g.IsEquity ? $"{g.Group.RowCount} trades" : $"{g.Group.RowCount} rows");
        return string.Join(" · ", parts);
    }

    private static string StatementNote(StatementItem it)
    {
        var s = it.Statement;
        var rows = s.IsEquity ? $"{s.RowCount} trade{(s.RowCount == 1 ? "" : "s")}"
                              : $"{s.RowCount} row{(s.RowCount == 1 ? "" : "s")}";
        // Reconciles is a tri-state: false warns, true says so, and unknown shows just the count.
        return s.Reconciles is false
            ? $"{rows} · balances need a check"
            : s.Reconciles is true ? $"{rows} · reconciles" : rows;
    }

    /// <summary>Green where the check passes, red where it doesn't — never for a value judgement.</summary>
    private static string StatementDot(StatementItem it) =>
        it.Error is not null ? "istmt__dot--bad"
        : it.Statement.Reconciles is false ? "istmt__dot--warn"
        : "istmt__dot--ok";

    private string AccountName(GroupItem g)
    {
        if (g.Choice.ExistingAccountId is { } id &&
            _accounts.FirstOrDefault(a => a.Id == id) is { } existing)
        {
            return existing.Name;
        }

        return g.Choice.NewName;
    }

    private async Task<List<string>> LoadSavedPasswordsAsync()
    {
        var pws = new List<string>();
        foreach (var a in _accounts)
        {
            var pw = await Secrets.GetAsync(a.Id);
            if (!string.IsNullOrEmpty(pw)) { pws.Add(pw!); }
        }
        return pws;
    }

    private void Reset()
    {
        _cutoff = null;
        _cutoffOverrides.Clear();
        _openingOverrides.Clear();
        _files.Clear();
        _groups = new();
        _choices.Clear();
        _matches.Clear();
        _items.Clear();
        _reviewing = null;
        _error = null;
        _dragDepth = 0;
        _phase = Phase.Pick;
    }

    private const string Styles = """
        <style>
            /* Drop zone: 2px dashed, radius 16, centred copy + Choose files; the input overlays it while dragging. */
            .imp-drop { position:relative; border:2px dashed var(--dashed); border-radius:var(--radius); background:var(--surface-2);
                text-align:center; padding:36px 20px; transition:border-color var(--transition), background var(--transition); }
            .imp-drop--over { border-color:var(--brand-500); background:var(--brand-050); }
            .imp-drop__input { position:absolute; inset:0; width:100%; height:100%; opacity:0; pointer-events:none; }
            .imp-drop--over .imp-drop__input { pointer-events:auto; }
            .imp-drop__icon { display:inline-grid; place-items:center; width:52px; height:52px; border-radius:50%;
                background:var(--brand-050); color:var(--brand-500); margin-bottom:10px; }
            .imp-drop__title { font-family:var(--font-display); font-weight:400; font-size:var(--step-lg); color:var(--text-strong); margin:0 0 6px; }
            .imp-drop__hint { color:var(--text-tertiary); font-size:var(--step-sm); max-width:460px; margin:0 auto 18px; line-height:1.5; }
            .imp-drop__buttons { display:flex; gap:10px; justify-content:center; flex-wrap:wrap; }
            .imp-drop__drophint { color:var(--text-muted); font-size:var(--step-xs); margin:12px 0 0; }
            .import-error { color:var(--red-600); font-weight:600; margin-top:14px; font-size:var(--step-sm); }

            .imp-head { display:flex; align-items:center; gap:10px; margin-bottom:12px; flex-wrap:wrap; }
            .imp-sub { color:var(--text-muted); font-size:var(--step-xs); margin:3px 0 0; }
            .imp-section { display:block; margin:18px 0 8px; }

            /* One card per account; its statements are the rows inside. */
            .igroup { background:var(--surface); border:1px solid var(--border); border-radius:13px; margin-bottom:10px; overflow:hidden; }
            .igroup__head { display:flex; align-items:center; gap:12px; padding:12px 14px; flex-wrap:wrap; }
            .igroup__tile { width:34px; height:34px; border-radius:10px; font-size:11px; }
            .igroup__id { min-width:0; display:flex; flex-direction:column; }
            .igroup__id b { font-size:13px; font-weight:600; color:var(--text-strong); }
            .igroup__id i { font-style:normal; font-size:var(--step-2xs); color:var(--text-muted); }
            .igroup__num { margin-left:8px; font-size:11px; font-weight:500; color:var(--text-muted); }
            .igroup__target { padding:0 14px 12px; }
            .istmt { display:flex; align-items:center; gap:10px; padding:9px 14px 9px 18px; border-top:1px solid var(--divider); flex-wrap:wrap; }
            .istmt--done { opacity:0.7; }
            .istmt__dot { width:8px; height:8px; border-radius:50%; flex-shrink:0; }
            .istmt__dot--ok { background:var(--brand-500); }
            .istmt__dot--warn { background:var(--gold-600); }
            .istmt__dot--bad { background:var(--red-600); }
            .istmt__period { font-size:var(--step-sm); font-weight:600; color:var(--text-strong); white-space:nowrap; }
            .istmt__meta { font-size:var(--step-xs); color:var(--text-muted); min-width:0; }
            .istmt__file { font-family:var(--font-mono); font-size:var(--step-2xs); color:var(--text-tertiary); }
            .istmt__act { font-size:var(--step-xs); padding:5px 11px; }
            .istmt__err { color:var(--red-600); font-size:var(--step-xs); font-weight:600; }
            .igroup__note { margin:0 14px 10px; }

            .imp-files { display:flex; flex-direction:column; gap:8px; }
            .ifile { background:var(--surface); border:1px solid var(--border); border-radius:13px; padding:12px 14px; }
            .ifile__row { display:flex; align-items:center; gap:11px; flex-wrap:wrap; }
            .ifile__tile { width:32px; height:32px; border-radius:9px; }
            .ifile__meta { min-width:0; display:flex; flex-direction:column; }
            .ifile__meta b { font-size:12.5px; font-weight:600; color:var(--text-strong); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
            .ifile__meta i { font-style:normal; font-size:var(--step-2xs); color:var(--text-muted); }
            .ifile__pw { max-width:200px; }
            .ifile__act { font-size:var(--step-xs); padding:5px 11px; }

            /* The starting point of a bulk import, and each account's line under it. */
            .ibase { background:var(--surface); border:1px solid var(--border); border-radius:13px; padding:12px 14px; margin-bottom:6px; }
            .ibase__head { display:flex; align-items:center; gap:12px; flex-wrap:wrap; }
            .ibase__tile { width:34px; height:34px; border-radius:10px; }
            .ibase__text { display:flex; flex-direction:column; min-width:0; }
            .ibase__text b { font-size:13px; font-weight:600; color:var(--text-strong); }
            .ibase__text i { font-style:normal; font-size:var(--step-2xs); color:var(--text-muted); }
            .ibase__field { display:flex; flex-direction:column; gap:4px; }
            .ibase__date { width:auto; }
            .ibase__clear { font-size:var(--step-xs); padding:5px 11px; align-self:flex-end; }
            .igroup__base { display:flex; align-items:center; gap:10px; flex-wrap:wrap; margin:0 14px 12px; padding:9px 12px;
                border-radius:10px; background:var(--surface-2); font-size:var(--step-xs); color:var(--text-muted); }
            .igroup__base label { display:flex; align-items:center; gap:6px; }
            .igroup__cutoff { width:auto; font-size:var(--step-xs); padding:4px 8px; }
            .igroup__opening { width:130px; font-size:var(--step-xs); padding:4px 8px; text-align:right; }
            .igroup__opening--typed { border-color:var(--gold-600); }
            .igroup__counts b { color:var(--text-strong); font-weight:600; }
            .igroup__base .qa__link, .igroup__reset { background:none; border:none; padding:0; color:var(--brand-500); font-weight:600;
                font-size:var(--step-xs); cursor:pointer; font-family:var(--font-body); text-decoration:underline; text-underline-offset:3px; }

            .imp-reviewhead { display:flex; align-items:center; gap:12px; margin-bottom:14px; flex-wrap:wrap; }
            .imp-reviewhead__name { color:var(--text-muted); font-size:var(--step-sm); }

            .imp-done { display:flex; flex-direction:column; gap:6px; margin:0 auto; max-width:520px; }
            .imp-done__row { display:flex; align-items:center; gap:10px; padding:8px 10px; border-radius:10px; background:var(--surface-2); font-size:var(--step-sm); }
            .imp-done__row b { color:var(--text-strong); font-weight:600; }
            .imp-done__fig { color:var(--text-muted); font-size:var(--step-xs); }

            @media (max-width:760px){
                .imp-drop { padding:26px 14px; }
                .imp-drop__drophint { display:none; }   /* nothing to drag on a phone */
                .imp-drop__buttons .btn, .istmt__act, .ifile__act { min-height:44px; }
                .imp-head .btn { flex:1; }
                .istmt { padding-left:14px; }
                .ifile__pw { max-width:none; width:100%; }
                .imp-done__row { flex-wrap:wrap; }
                .ibase__field, .ibase__date, .ibase__clear { width:100%; }
                .igroup__opening { width:100%; }
            }
        </style>
        """;
}
