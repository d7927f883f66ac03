/*
 * Code-behind for the assistant panel: it loads and lists saved conversations, streams each
 * answer, and handles the proposal cards attached to answers. Each service call opens its own
 * async DI scope and reads the household from the session. AskAsync fills a LiveAnswer from the
 * event stream until a completed, stored message replaces it. A proposal either prefills the add
 * form or an import and is marked Opened, or it first stages a confirmation line keyed by message
 * id and proposal index, which ConfirmAsync then executes. Flow.Changed and _loadedConversation
 * together decide when the shown history must be reloaded.
 */
using System.Globalization;
using System.Text.Json;
using TeldaRex.Application.Assistant;
using TeldaRex.App.Services;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Domain.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

#nullable enable

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The assistant panel body, shared by the desktop dock and the mobile full screen: empty state
/// with suggested questions, streaming answer bubbles, and the proposal
/// cards where writing an entry is a suggestion until tapped, never a record.
///
/// Proposals are offered/opened/dismissed here. Confirming one runs the SAME service the form above
/// it calls, so a transaction id the model guessed fails closed exactly as a bad form field does.
/// Nothing but <c>mark_bill_paid</c> and <c>recategorize</c> writes from here, and both are always this
/// deliberate Confirm tap - no proposal is ever recorded just for being shown.
/// </summary>
public partial class AssistantPanel : ComponentBase, IDisposable
{
    [Inject] private TimeProvider Clock { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IAssistantModel Model { get; set; } = null!;
    /// <summary>
    /// Services are resolved from a fresh async scope per operation instead of being injected, so
    /// each call gets its own scoped instances, and they are disposed when that call ends.
    /// </summary>
    [Inject] private IServiceScopeFactory Scopes { get; set; } = null!;
    [Inject] private Toasts Toasts { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ImportHandoff Imports { get; set; } = null!;
    [Inject] private AddFlow Add { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private AssistantFlow Flow { get; set; } = null!;

    /// <summary>
    /// The shown transcript: history replaced wholesale on load, plus user questions and completed
    /// answers appended locally as they happen.
    /// </summary>
    private List<AssistantMessageDto> _messages = [];
    private List<AssistantConversationSummary> _chats = [];
    private string _question = "";
    private string _renameText = "";
    private bool _busy;
    private bool _showChats;
    private bool _confirmClear;
    /// <summary>
    /// Set whenever content grows, then consumed once by OnAfterRenderAsync, so each change scrolls
    /// the log at most once.
    /// </summary>
    private bool _scrollPending;
    private string? _error;
    /// <summary>
    /// Id of the conversation whose title is being edited, or null; RenameAsync checks it so that
    /// an Enter arriving after Escape does nothing.
    /// </summary>
    private Guid? _renaming;

    // The answer being written right now, which isn't part of the transcript until it's finished.
    private LiveAnswer? _live;
    /// <summary>
    /// Exists only while a question is streaming; Stop and Dispose cancel it, and AskAsync's
    /// finally disposes it.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Proposal confirmation runs in place.
    private readonly Dictionary<(Guid, int), string> _confirming = [];

    /// <summary>
    /// Element references handed to the script calls in OnAfterRenderAsync.
    /// </summary>
    private ElementReference _log;
    private ElementReference _input;

    /// <summary>
    /// When true, the panel is always visible and never shows a prompt group chosen from the
    /// current route.
    /// </summary>
    [Parameter] public bool Embedded { get; set; }

    /// <summary>A full screen on a phone, or always on while the page is embedded.</summary>
    private bool Visible => Embedded || Flow.IsOpen;

    /// <summary>
    /// Nothing asked yet. The transcript-from-storage may already hold history, but the empty state is
    /// about the session: a fresh panel offers suggestions instead of looking abandoned.
    /// </summary>
    private bool Fresh => _messages.Count == 0 && _live == null && !_showChats;

    /// <summary>
    /// The page the person picked a group for, or null to follow the page they're on. Picking a group
    /// pins it here; closing it puts the page back in charge, so entering the assistant from a page
    /// about accounts isn't still showing the previous page's questions. "Close" is the panel's own x.
    /// </summary>
    private AssistantPrompts.Group? _pickedGroup;
    /// <summary>
    /// Only consulted while no group is picked; it hides the route's group after the person closes
    /// it.
    /// </summary>
    private bool _groupsClosed;

    /// <summary>
    /// Trace: with Embedded false, nothing picked and nothing closed, the route's group shows.
    /// Toggling that same group clears the pick and sets closed, so ShownGroup becomes null.
    /// </summary>
    private AssistantPrompts.Group? ShownGroup => _pickedGroup ?? (!Embedded && !_groupsClosed
        ? AssistantPrompts.ForRoute(Nav.ToBaseRelativePath(Nav.Uri))
        : null);

    private void ToggleGroup(AssistantPrompts.Group group)
    {
        // Clicking a different group pins it and clears the closed flag. Clicking the shown group
        // unpins it and marks groups closed, so the route's group stays hidden as well.
        var open = ShownGroup == group;
        _pickedGroup = open ? null : group;
        _groupsClosed = open;
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load; Dispose removes the handler so a disposed panel is not
        // re-rendered.
        Flow.Changed += OnFlowChanged;
        if (Visible) await LoadConversationAsync();
    }

    private void OnFlowChanged()
    {
        // The event handler returns void, so the reload and re-render run through InvokeAsync on
        // the component's dispatcher and the returned task is discarded.
        _ = InvokeAsync(async () =>
        {
            // A conversation started from another page (Cmd+K) is the one to resume.
            if (Visible && _loadedConversation != Flow.ConversationId && !_busy) await LoadConversationAsync();
            // Re-renders even when nothing was reloaded, so open/close changes in Flow show up.
            // The _busy check keeps a streaming answer from being replaced by a reload mid-stream.
            StateHasChanged();
        });
    }

    /// <summary>
    /// Id whose history is in _messages; a mismatch with Flow.ConversationId is what triggers a
    /// reload.
    /// </summary>
    private Guid? _loadedConversation;

    private async Task LoadConversationAsync()
    {
        // Recorded before the awaited fetch, so a Changed event raised during the fetch sees this
        // id as already loaded. A null id means a new chat with an empty transcript.
        _loadedConversation = Flow.ConversationId;
        if (Flow.ConversationId is not { } id)
        {
            _messages = [];
            return;
        }

        await using var scope = Scopes.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<IAssistantService>();
        var history = await service.HistoryAsync(Session.HouseholdId, id);
        // Spread into a new list, so later local additions don't change the list the service
        // returned.
        _messages = [.. history];
        _scrollPending = true;
    }

    private async Task LoadChatsAsync()
    {
        await using var scope = Scopes.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<IAssistantService>();
        // Refreshes the titles shown in the chat list; it is called after each rename or delete.
        _chats = [.. await service.ListAsync(Session.HouseholdId)];
    }

    private async Task ToggleChatsAsync()
    {
        _showChats = !_showChats;
        // Any toggle disarms a pending "Delete all", so the two presses must happen in one sitting
        // of the list.
        _confirmClear = false;
        if (_showChats) await LoadChatsAsync();
    }

    private void NewChat()
    {
        // Clearing both ids keeps OnFlowChanged from reloading old history. Pending confirmations
        // are dropped because their keys refer to messages of the previous transcript.
        Flow.ConversationId = null;
        _loadedConversation = null;
        _messages = [];
        _error = null;
        _showChats = false;
        _confirming.Clear();
    }

    private async Task OpenChatAsync(Guid id)
    {
        // Set before LoadConversationAsync, which reads the id from Flow.
        Flow.ConversationId = id;
        _showChats = false;
        _error = null;
        _confirming.Clear();
        await LoadConversationAsync();
    }

    private void StartRename(AssistantConversationSummary c)
    {
        _renaming = c.Id;
        _renameText = c.Title;
    }

    private async Task RenameKeyAsync(KeyboardEventArgs e, Guid id)
    {
        // Any other key leaves the edit open.
        if (e.Key == "Enter") await RenameAsync(id);
        else if (e.Key == "Escape") _renaming = null;
    }

    private async Task RenameAsync(Guid id)
    {
        // Ignores a rename for a conversation that isn't the one being edited, such as a second
        // Enter after the first one saved.
        if (_renaming != id) return;
        _renaming = null;

        await using var scope = Scopes.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<IAssistantService>();
        await service.RenameAsync(Session.HouseholdId, id, _renameText);
        // Reloads the list so the new title shows.
        await LoadChatsAsync();
    }

    private async Task DeleteChatAsync(Guid id)
    {
        // The block disposes this scope before NewChat and the list reload, which opens a scope of
        // its own.
        await using (var scope = Scopes.CreateAsyncScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<IAssistantService>();
            await service.DeleteAsync(Session.HouseholdId, id);
        }

        // Deleting the open conversation resets the panel to a new chat. NewChat hides the list,
        // so the next line shows it again.
        if (Flow.ConversationId == id) NewChat();
        _showChats = true;
        await LoadChatsAsync();
    }

    /// <summary>A second press on "Delete all" is the confirmation:
    /// deleting every conversation has no undo, so it is never one click.</summary>
    private async Task DeleteAllAsync()
    {
        // First press only arms the confirmation and returns.
        if (!_confirmClear) { _confirmClear = true; return; }
        _confirmClear = false;

        await using (var scope = Scopes.CreateAsyncScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<IAssistantService>();
            await service.DeleteAllAsync(Session.HouseholdId);
        }

        // Every conversation, including the open one, is gone, so the panel resets and then shows
        // the now-empty list.
        NewChat();
        _showChats = true;
        await LoadChatsAsync();
    }

    /// <summary>
    /// Ignored while an answer is streaming or when the box holds only whitespace.
    /// </summary>
    private Task SubmitAsync() =>
        _busy || string.IsNullOrWhiteSpace(_question) ? Task.CompletedTask : AskAsync(_question);

    /// <summary>
    /// No-op when no question is running, because _cts is null then.
    /// </summary>
    private void Stop() => _cts?.Cancel();

    /// <summary>
    /// One question: stream the answer, surface the tool chips and proposals, then persist.
    ///
    /// OperationCanceledException is caught and swallowed where other streams let it propagate (the
    /// Categorize and Receipt ones do): routed through ErrorState it would end in ErrorReporter.Report,
    /// and this is a stop the person expects, not a fault.
    /// </summary>
    private async Task AskAsync(string question)
    {
        question = question.Trim();
        // Repeats SubmitAsync's guard, so a direct caller also cannot start two streams at once.
        if (question.Length == 0 || _busy) return;

        _busy = true;
        _error = null;
        _question = "";
        // The question appears immediately with the current page's description, before the service
        // returns any event.
        _messages.Add(new AssistantMessageDto(
            Guid.NewGuid(), ChatRole.User, question, [], [], Flow.ActivePage?.Describe(), Source: null, Clock.GetUtcNow()));
        _live = new LiveAnswer();
        _scrollPending = true;
        // Renders the question and the empty live answer before awaiting the first streamed event.
        StateHasChanged();

        _cts = new CancellationTokenSource();
        try
        {
            await using var scope = Scopes.CreateAsyncScope();
            var service = scope.ServiceProvider.GetRequiredService<IAssistantService>();

            // The conversation id may be null here. The id to keep afterwards arrives in
            // AssistantCompleted.
            await foreach (var evt in service.AskAsync(Session.HouseholdId, Flow.ConversationId,
                               question, Flow.ActivePage, Flow.WebSearch, _cts.Token))
            {
                switch (evt)
                {
                    case AssistantTextDelta d:
                        // Text arriving clears any status line, so "working" notes vanish once the
                        // answer flows.
                        _live.Text += d.Text;
                        _live.Status = null;
                        break;
                    case AssistantTextReset:
                        // Discards the text so far but keeps the collected tools and proposals.
                        _live.Text = "";
                        break;
                    case AssistantStatus s:
                        _live.Status = s.Text;
                        break;
                    case AssistantToolUsed t:
                        // Each tool chip is listed once, however often the tool is called.
                        if (!_live.Tools.Contains(t.Tool)) _live.Tools.Add(t.Tool);
                        _live.Status = null;
                        break;
                    case AssistantProposed p:
                        _live.Proposals.Add(p.Proposal);
                        break;
                    case AssistantCompleted done:
                        // Setting both ids makes the panel treat the stored conversation as
                        // already loaded, so OnFlowChanged won't refetch it. The stored message
                        // then takes the live answer's place.
                        Flow.ConversationId = done.ConversationId;
                        _loadedConversation = done.ConversationId;
                        _messages.Add(done.Message);
                        _live = null;
                        break;
                }

                _scrollPending = true;
                // Re-renders after every event so the answer grows as it streams.
                StateHasChanged();
            }
        }
        catch (OperationCanceledException)
        {
            // Shown in the error slot. The question stays in the transcript, while the finally
            // block drops any partial answer.
            _error = "Stopped.";
        }
        // The OpenAI client reports an unreachable or failing server as ClientResultException, wrapped
        // in an AggregateException once its retries run out.
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException
                                   or System.ClientModel.ClientResultException or AggregateException)
        {
            // The exception's own message is shown to the person. Exceptions of other types are
            // not caught here and propagate after the finally block runs.
            _error = ex.Message;
        }
        finally
        {
            // Runs on completion, stop and failure alike, so a half-written answer never stays on
            // screen.
            _live = null;
            _busy = false;
            _cts?.Dispose();
            // Nulled after disposal so a later Stop doesn't touch a disposed source.
            _cts = null;
            _scrollPending = true;
            StateHasChanged();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Nothing runs while the panel is hidden or the chat list is showing. _scrollPending stays
        // set, so the scroll happens on the first render after the transcript returns.
        if (!Visible || _showChats) return;

        try
        {
            // Called after every render, not only the first.
            await JS.InvokeVoidAsync("teldaRex.initAssistantInput", _input);
            // The flag is cleared before the awaited scroll, so the same change isn't scrolled
            // twice.
            if (!_scrollPending) return;
            _scrollPending = false;
            await JS.InvokeVoidAsync("teldaRex.scrollToEnd", _log);
        }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>On a phone the panel covers the page, so following a link should leave it.</summary>
    private void CloseOnPhone()
    {
        // On desktop the panel stays open beside the page.
        if (!AssistantModelStore.IsDesktop) Flow.Close();
    }

    /// <summary>
    /// User messages render as a plain-text bubble with an optional page-context tag. Assistant
    /// messages render tool chips, a markdown bubble, proposal cards and an optional source line.
    /// </summary>
    private RenderFragment Message(AssistantMessageDto m) => builder =>
    {
        if (m.Role == ChatRole.User)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "asst-msg asst-msg--user");
            if (m.PageContext is { } ctx)
            {
                builder.OpenElement(2, "span");
                builder.AddAttribute(3, "class", "asst-msg__ctx");
                builder.AddContent(4, ctx);
                builder.CloseElement();
            }
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "asst-msg__bubble");
            // Added as text, so the person's own input is escaped rather than parsed as markup.
            builder.AddContent(7, m.Content);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "asst-msg asst-msg--ai");
        if (m.Tools.Count > 0)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "asst-msg__tools");
            builder.AddMarkupContent(12, "<span class=\"asst-msg__used\">Used</span>");
            foreach (var tool in m.Tools)
            {
                builder.OpenElement(13, "span");
                // Names starting with "web" or "open_web" get the web chip style; for example
                // "web_search" does.
                builder.AddAttribute(14, "class", "asst-chip " + (tool.Name.StartsWith("web") || tool.Name.StartsWith("open_web") ? "asst-chip--web" : ""));
                builder.AddContent(15, tool.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "asst-msg__bubble");
        // The model's markdown is converted to HTML and inserted as raw markup.
        builder.AddContent(18, (MarkupString)AssistantMarkdown.ToHtml(m.Content));
        builder.CloseElement();
        for (var i = 0; i < m.Proposals.Count; i++)
        {
            // Copied because a for-loop variable is shared across iterations, and the card's click
            // handlers capture it.
            var index = i;
            var p = m.Proposals[i];
            builder.AddContent(19, Proposal(m, index, p));
        }
        if (m.Source is { } source)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "asst-msg__source");
            builder.AddContent(22, source);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private RenderFragment Proposal(AssistantMessageDto m, int index, AssistantProposal p) => builder =>
    {
        // Same (message id, index) key that OpenProposalAsync uses to stage a confirmation.
        var key = (m.Id, index);
        // Settled means any state other than Open.
        var settled = p.State != ProposalState.Open;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "asst-prop " + (settled ? "asst-prop--done" : ""));
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "asst-prop__kind");
        builder.AddContent(4, KindLabel(p.Kind));
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "asst-prop__title");
        builder.AddContent(7, p.Title);
        builder.CloseElement();
        // A staged confirmation takes precedence and shows its summary line with Confirm and
        // Cancel.
        if (_confirming.TryGetValue(key, out var working))
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "asst-prop__check");
            builder.AddContent(10, working);
            builder.CloseElement();
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "asst-prop__actions");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "asst-prop__go");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmAsync(m, index, p)));
            builder.AddContent(16, "Confirm");
            builder.CloseElement();
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "asst-prop__no");
            // Cancel only removes the staged line; the card goes back to its Open/Dismiss buttons
            // and nothing is written.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirming.Remove(key); }));
            builder.AddContent(20, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!settled)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "asst-prop__actions");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "asst-prop__go");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenProposalAsync(m, index, p)));
            builder.AddContent(26, OpenLabel(p.Kind));
            builder.CloseElement();
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "asst-prop__no");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStateAsync(m, index, ProposalState.Dismissed)));
            builder.AddContent(30, "Dismiss");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "asst-prop__state");
            // Any settled state other than Opened is labelled "Dismissed".
            builder.AddContent(33, p.State == ProposalState.Opened ? "Opened" : "Dismissed");
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Unrecognised kinds fall back to "Task".
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "transaction" => "Entry",
        "trade" => "Trade",
        "import" => "Import",
        "recategorize" => "Category",
        "mark_bill_paid" => "Bill",
        _ => "Task",
    };

    private static string OpenLabel(string kind) => kind switch
    {
        // These land on a surface that shows its numbers before committing, so "Open" is the wrong
        // promise: opening is free, confirming is what writes.
        "import" => "Review rows",
        "recategorize" => "Review",
        "mark_bill_paid" => "Review",
        _ => "Open",
    };

    /// <summary>
    /// The transaction, trade and import kinds act at once and then mark the proposal Opened. The
    /// bill and recategorize kinds only stage a confirmation and leave the state Open. An unknown
    /// kind does nothing but mark the proposal Opened.
    /// </summary>
    private async Task OpenProposalAsync(AssistantMessageDto m, int index, AssistantProposal p)
    {
        var a = p.Args;
        try
        {
            switch (p.Kind)
            {
                case "transaction":
                    // Only "in" counts as incoming; a missing or other direction prefills
                    // cash-out.
                    var incoming = Str(a, "direction") == "in";
                    var mode = incoming ? "cash-in" : "cash-out";
                    // Missing or unparseable arguments become nulls through the helpers, so the
                    // form opens with those fields blank.
                    Add.Open(mode, new AddPrefill(
                        Id(a, "account_id"),
                        Num(a, "amount"),
                        incoming,
                        Date(a, "date"),
                        Str(a, "description"),
                        Id(a, "category_id"),
                        null,
                        null,
                        null));
                    CloseOnPhone();
                    break;

                case "trade":
                    // The price goes into the amount slot; the last flag is true only when side is
                    // "sell".
                    Add.Open("trade", new AddPrefill(
                        Id(a, "account_id"),
                        Num(a, "price"),
                        null,
                        Date(a, "date"),
                        null,
                        null,
                        Str(a, "symbol"),
                        Num(a, "quantity"),
                        Str(a, "side") == "sell"));
                    CloseOnPhone();
                    break;

                case "import":
                    // The bundle is handed over before navigating, for the transactions page to
                    // pick up.
                    Imports.Set(AssistantImport.ToBundle(a, Clock.GetUtcNow()));
                    CloseOnPhone();
                    Nav.NavigateTo("transactions?import=1");
                    break;

                case "mark_bill_paid":
                    // No service of its own: this is the same posting the Pay action runs, so the
                    // model naming the wrong sub-transaction fails the same way a mis-keyed amount
                    // does on the form, before anything is written.
                    _confirming[(m.Id, index)] =
                        $"Posts {Inr(Num(a, "amount") ?? 0)} to the ledger and moves the bill to its next date.";
                    return;

                case "recategorize":
                    // Without a parseable transaction id the tap does nothing, and the card stays
                    // open.
                    if (Id(a, "transaction_id") is not { } edited) return;
                    await using (var scope = Scopes.CreateAsyncScope())
                    {
                        var preview = await scope.ServiceProvider.GetRequiredService<ICategoryEditService>().PreviewAsync(edited);
                        if (preview is null)
                        {
                            _error = "Those transactions are no longer there.";
                        }
                        else
                        {
                            var reach = preview.Merchant;
                            // The apply moves the transaction itself and the others not set by hand.
                            var moves = 1 + reach.Count - reach.ManualCount;
                            _confirming[(m.Id, index)] =
                                $"Moves {moves} transaction{(moves == 1 ? "" : "s")} of {preview.MerchantKey} to {Str(a, "category")}" +
                                (reach.ManualCount > 0 ? $" ({reach.ManualCount} you set by hand stay)" : "") + ", and remembers it for next time.";
                        }
                    }
                    // Returns with the confirmation staged; the state changes only after Confirm
                    // succeeds.
                    return;
            }

            await SetStateAsync(m, index, ProposalState.Opened);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or FormatException)
        {
            // Bad arguments, JSON or formats surface as a message instead of failing the click.
            _error = ex.Message;
        }
    }

    private async Task ConfirmAsync(AssistantMessageDto m, int index, AssistantProposal p)
    {
        var a = p.Args;
        // Removed before the work, so a failed confirm leaves the card on its Open/Dismiss buttons
        // with the error shown.
        _confirming.Remove((m.Id, index));
        try
        {
            await using var scope = Scopes.CreateAsyncScope();
            // A missing bill id or transaction id, or any other kind, hits the bare return below,
            // so nothing is written and nothing is marked.
            if (p.Kind == "mark_bill_paid" && Id(a, "bill_id") is { } billId)
            {
                await scope.ServiceProvider.GetRequiredService<IScheduledTransactionService>()
                    .MarkDonePostingAsync(Session.HouseholdId, billId);
                Toasts.Show(Str(a, "bill") + " marked paid.");
            }
            else if (p.Kind == "recategorize" && Id(a, "transaction_id") is { } transactionId)
            {
                var result = await scope.ServiceProvider.GetRequiredService<ICategoryEditService>()
                    .ApplyAsync(Session.HouseholdId, transactionId, Id(a, "category_id"), CategoryMatchScope.Merchant);
                Toasts.Show($"Moved {result.Updated} transaction{(result.Updated == 1 ? "" : "s")} to {Str(a, "category")}.");
            }
            else return;

            // Notifies other views of the write, then records the proposal as Opened.
            Add.NotifySaved();
            await SetStateAsync(m, index, ProposalState.Opened);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            _error = ex.Message;
        }
    }

    private async Task SetStateAsync(AssistantMessageDto m, int index, ProposalState state)
    {
        // Found by the record's equality. When the message isn't in the current transcript, for
        // example after switching chats, only the stored state is updated.
        var position = _messages.IndexOf(m);
        if (position >= 0)
        {
            var proposals = m.Proposals.ToList();
            // Records are immutable, so the proposal list and its message are rebuilt with `with`
            // and put back in place.
            proposals[index] = proposals[index] with { State = state };
            _messages[position] = m with { Proposals = proposals };
        }

        await using var scope = Scopes.CreateAsyncScope();
        var service = scope.ServiceProvider.GetRequiredService<IAssistantService>();
        await service.SetProposalStateAsync(Session.HouseholdId, m.Id, index, state);
    }

    /// <summary>
    /// Returns null for non-object args and for missing or null properties. Numbers and booleans
    /// come back as their raw JSON text, for example 1200.5 as "1200.5".
    /// </summary>
    private static string? Str(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var value) ||
            value.ValueKind == JsonValueKind.Null)
            return null;

        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    /// <summary>
    /// A null or malformed string gives null.
    /// </summary>
    private static Guid? Id(JsonElement args, string name) =>
        Guid.TryParse(Str(args, name), out var id) ? id : null;

    /// <summary>
    /// Invariant culture with NumberStyles.Number, so "1,200.50" parses as 1200.50, while a comma
    /// decimal separator won't parse as intended.
    /// </summary>
    private static decimal? Num(JsonElement args, string name) =>
        decimal.TryParse(Str(args, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Only the exact four-digit-year, two-digit-month-and-day form parses; a one-digit month gives
    /// null.
    /// </summary>
    private static DateOnly? Date(JsonElement args, string name) =>
        DateOnly.TryParseExact(Str(args, name), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    /// <summary>
    /// Always formats the absolute value.
    /// </summary>
    private static string Inr(decimal v) => Money.Inr0(Math.Abs(v));

    private string When(DateTimeOffset utc)
    {
        var local = utc.ToLocalTime();
        var today = Clock.GetLocalNow().Date;
        // Today shows the time, the day before shows "Yesterday", and anything older shows day and
        // short month.
        if (local.Date == today) return local.ToString("HH:mm");
        return local.Date == today.AddDays(-1) ? "Yesterday" : local.ToString("d MMM");
    }

    public void Dispose()
    {
        // Unsubscribes and cancels any stream still running; AskAsync's finally block disposes the
        // source.
        Flow.Changed -= OnFlowChanged;
        _cts?.Cancel();
    }

    /// <summary>
    /// Mutable accumulator for the streaming answer. Status is shown only until text or a tool use
    /// arrives.
    /// </summary>
    private sealed class LiveAnswer
    {
        public string? Status;
        public string Text = "";
        public List<AssistantToolUse> Tools { get; } = [];
        public List<AssistantProposal> Proposals { get; } = [];
    }
}
