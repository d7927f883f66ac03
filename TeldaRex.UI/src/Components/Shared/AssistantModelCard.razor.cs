/*
 * Renders the assistant settings as two cards: a web-search switch and a two-press "delete all
 * chats" button, then the on-device model card where the user picks a size, downloads the model
 * and runs a test. Rendering reads shared state from three injected objects: Flow for web search
 * and the open conversation, Prefs for the chosen size, and Store for runtime availability,
 * devices, download progress, readiness and errors. The component subscribes to Store.Changed when
 * initialised and unsubscribes on dispose, so download progress redraws the card without user
 * input. Chat deletion resolves the assistant service from its own async scope.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Services;
using TeldaRex.Application.Assistant;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// The assistant's settings: web search, saved chats, and which size of on-device model to use.
///
/// Phones and smaller machines use the lighter model; a desktop with 16 GB or more uses the larger one. The card also fetches the
/// chosen model and can run a short test of it.
/// </summary>
public class AssistantModelCard : ComponentBase, IDisposable
{
    /// <summary>
    /// Armed by the first press of the delete button; only a second press while it is true actually
    /// deletes.
    /// </summary>
    private bool _confirmClear;
    /// <summary>
    /// True after a completed delete; the next first press resets it so the label stops saying
    /// "Deleted".
    /// </summary>
    private bool _cleared;
    /// <summary>
    /// Last test result; kept through later tests and failures, and cleared only when Choose runs.
    /// </summary>
    private AssistantModelTest? _test;
    /// <summary>
    /// Message from the last failed test; cleared when a test starts and when a size is chosen.
    /// </summary>
    private string? _testError;
    /// <summary>
    /// True while TestAsync awaits the store; it disables the test button and switches its label.
    /// </summary>
    private bool _testing;

    /// <summary>
    /// The integer passed first to each builder call is a fixed sequence number that Blazor uses to
    /// diff renders, so numbers must stay constant per position; the option loop reuses 41–49 for
    /// every button.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "card set-block asst-settings");
        __builder.AddMarkupContent(2, "<span class=\"section-label\">Assistant</span>\r\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "set-row");
        __builder.AddMarkupContent(5, "<div class=\"set-row__body\"><b>Search the web</b>\r\n            <i>For rates, rules and limits the app does not hold, through the app's price service. Your amounts, names and account numbers are taken out of every query, and each one is shown in the chat.</i></div>\r\n        ");
        __builder.OpenElement(6, "button");
        // The class and aria-checked both read Flow.WebSearch, so the look and the accessible
        // switch state always match.
        __builder.AddAttribute(7, "class", "set-toggle " + (Flow.WebSearch ? "set-toggle--on" : "") + " asst-settings__web");
        __builder.AddAttribute(8, "role", "switch");
        __builder.AddAttribute(9, "aria-checked", Flow.WebSearch ? "true" : "false");
        __builder.AddAttribute(10, "aria-label", "Search the web");
        // The click flips the flag on the shared flow directly; because the callback targets this
        // component, Blazor re-renders it afterwards.
        __builder.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(11, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
            () => Flow.WebSearch = !Flow.WebSearch));
        __builder.AddMarkupContent(12, "<span></span>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n    ");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "set-row set-row--divided");
        __builder.AddMarkupContent(16, "<div class=\"set-row__body\"><b>Saved chats</b>\r\n            <i>Kept with your data and synced with it. Deleting them cannot be undone.</i></div>\r\n        ");
        __builder.OpenElement(17, "button");
        __builder.AddAttribute(18, "class", "btn asst-settings__clear");
        __builder.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(19, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
            ClearChatsAsync));
        // Arming takes priority over the result: after a delete the label reads "Deleted", and the
        // next press shows "Press again to delete" again.
        __builder.AddContent(20,
            _confirmClear ? "Press again to delete" : _cleared ? "Deleted" : "Delete all chats");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n\r\n");
        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "card set-block asst-model");
        __builder.AddMarkupContent(24, "<span class=\"section-label\">Assistant model</span>\r\n    ");
        __builder.OpenElement(25, "p");
        __builder.AddAttribute(26, "class", "set-intro");
        __builder.AddMarkupContent(27, "\r\n        The assistant answers from your data with a model that runs inside the app. Phones and smaller machines use\r\n        ");
        __builder.OpenElement(28, "b");
        __builder.AddContent(29,
            AssistantModelChoice.Small.Name);
        __builder.CloseElement();
        __builder.AddContent(30, " (");
        __builder.AddContent(31,
            AssistantModelChoice.Small.SizeHint);
        __builder.AddMarkupContent(32, "); a desktop with 16 GB or more uses\r\n        ");
        __builder.OpenElement(33, "b");
        __builder.AddContent(34,
            AssistantModelChoice.Large.Name);
        __builder.CloseElement();
        __builder.AddContent(35, " (");
        __builder.AddContent(36,
            AssistantModelChoice.Large.SizeHint);
        __builder.AddMarkupContent(37, "), on the graphics card when there is one.\r\n    ");
        __builder.CloseElement();
        // Without a runtime, the size choice, download, device list and test are all skipped, and
        // only this note is rendered.
        if (!Store.RuntimeAvailable)
        {
            __builder.AddMarkupContent(38, "<p class=\"set-muted asst-model__unavailable\">The on-device model isn\'t available in this build.</p>");
        }
        else
        {
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "set-modes");
            // The highlighted option is the one equal to Prefs.AssistantModel; Auto is a value of
            // its own, so choosing it highlights only "Automatic", not the model it ends up using.
            foreach (var (size, name, note) in Options)
            {
                __builder.OpenElement(41, "button");
                __builder.AddAttribute(42, "class", "set-option " + (
                    Prefs.AssistantModel == size ? "set-option--on" : ""
                ) + " asst-model__option");
                __builder.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(43, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                    () => Choose(size)));
                // Size buttons are disabled during a download, so the preference cannot change
                // while a model is being fetched.
                __builder.AddAttribute(44, "disabled",
                    Store.Downloading);
                __builder.OpenElement(45, "b");
                __builder.AddContent(46,
                    name);
                __builder.CloseElement();
                __builder.AddMarkupContent(47, "\r\n                    ");
                __builder.OpenElement(48, "i");
                __builder.AddContent(49,
                    note);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.OpenElement(50, "p");
            __builder.AddAttribute(51, "class", "set-muted asst-model__devices");
            __builder.AddContent(52, "Runs on: ");
            // An empty device list is shown as "CPU"; otherwise device names are joined with " ·
            // ", e.g. two devices become "A · B".
            __builder.AddContent(53,
                Store.Devices.Count is 0 ? "CPU" : string.Join(" · ", Store.Devices));
            __builder.CloseElement();
            __builder.OpenElement(54, "div");
            __builder.AddAttribute(55, "class", "set-embed");
            // Three mutually exclusive states are tested in order: ready, then downloading, then
            // the download button, so a store that reports both ready and downloading shows as
            // ready.
            if (Store.IsReady)
            {
                __builder.OpenElement(56, "p");
                __builder.AddAttribute(57, "class", "set-ok asst-model__ready");
                __builder.AddContent(58,
                    Store.Spec.Name);
                __builder.AddContent(59, " ready (");
                __builder.AddContent(60,
                    Store.Spec.SizeHint);
                __builder.AddContent(61, ").");
                __builder.CloseElement();
                __builder.AddMarkupContent(62, "\r\n                ");
                __builder.OpenElement(63, "button");
                __builder.AddAttribute(64, "class", "btn asst-model__test");
                __builder.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(65, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                    TestAsync));
                __builder.AddAttribute(66, "disabled",
                    _testing);
                __builder.AddContent(67,
                    _testing ? "Testing…" : "Test the model");
                __builder.CloseElement();
            }
            else if (Store.Downloading)
            {
                __builder.OpenElement(68, "p");
                __builder.AddAttribute(69, "class", "set-muted");
                __builder.AddContent(70, "Downloading ");
                __builder.AddContent(71,
                    Store.Spec.Name);
                __builder.AddMarkupContent(72, "… ");
                // Progress is scaled by 100 and rounded to a whole number, e.g. 0.426 shows "43%".
                __builder.AddContent(73,
                    $"{Store.Progress * 100:0}%");
                __builder.AddContent(74, " - a one-time ");
                __builder.AddContent(75,
                    Store.Spec.SizeHint);
                __builder.AddContent(76, " download.");
                __builder.CloseElement();
                __builder.AddMarkupContent(77, "\r\n                ");
                __builder.OpenElement(78, "div");
                __builder.AddAttribute(79, "class", "bar");
                __builder.OpenElement(80, "div");
                __builder.AddAttribute(81, "class", "bar__fill");
                // The bar width uses the same rounded number as the text, so the two never
                // disagree.
                __builder.AddAttribute(82, "style", "width:" + (
                    $"{Store.Progress * 100:0}"
                ) + "%");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(83, "button");
                __builder.AddAttribute(84, "class", "btn asst-model__download");
                __builder.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(85, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                    DownloadAsync));
                __builder.AddContent(86, "Download ");
                __builder.AddContent(87,
                    Store.Spec.Name);
                __builder.AddContent(88, " (");
                __builder.AddContent(89,
                    Store.Spec.SizeHint);
                __builder.AddContent(90, ")");
                __builder.CloseElement();
            }
            // A store error is rendered below whichever of the three states is shown, inside the
            // same block.
            if (Store.Error is { } loadError)
            {
                __builder.OpenElement(91, "p");
                __builder.AddAttribute(92, "class", "set-note");
                __builder.AddContent(93,
                    loadError);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The result sits outside the download block, so it stays visible across store changes
            // until Choose clears it.
            if (_test is { } test)
            {
                __builder.OpenElement(94, "dl");
                __builder.AddAttribute(95, "class", "asst-model__result");
                __builder.OpenElement(96, "div");
                __builder.AddMarkupContent(97, "<dt>Read</dt>");
                __builder.OpenElement(98, "dd");
                // Reading speed is rounded to a whole number, while writing speed keeps one
                // decimal because it is the smaller figure.
                __builder.AddContent(99,
                    $"{test.PrefillTokensPerSecond:0}");
                __builder.AddContent(100, " tokens/s");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(101, "\r\n                ");
                __builder.OpenElement(102, "div");
                __builder.AddMarkupContent(103, "<dt>Wrote</dt>");
                __builder.OpenElement(104, "dd");
                __builder.AddContent(105,
                    $"{test.DecodeTokensPerSecond:0.0}");
                __builder.AddContent(106, " tokens/s");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(107, "\r\n                ");
                __builder.OpenElement(108, "div");
                __builder.AddMarkupContent(109, "<dt>Loaded in</dt>");
                __builder.OpenElement(110, "dd");
                __builder.AddContent(111,
                    $"{test.LoadSeconds:0.0}");
                __builder.AddContent(112, " s");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(113, "\r\n                ");
                __builder.OpenElement(114, "div");
                __builder.AddMarkupContent(115, "<dt>Saved context</dt>");
                __builder.OpenElement(116, "dd");
                // Reports whether the saved model context was reloaded during the test.
                __builder.AddContent(117,
                    test.StateRestored ? "restored" : "did not restore");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(118, "\r\n            ");
                __builder.OpenElement(119, "p");
                __builder.AddAttribute(120, "class", "asst-model__answer");
                __builder.AddMarkupContent(121, "“");
                __builder.AddContent(122,
                    test.Answer);
                __builder.AddMarkupContent(123, "”");
                __builder.CloseElement();
            }
            // A failed test shows only its message; any earlier result above it stays on screen.
            if (_testError is not null)
            {
                __builder.OpenElement(124, "p");
                __builder.AddAttribute(125, "class", "set-note");
                __builder.AddContent(126,
                    _testError);
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(127, "\r\n\r\n");
        // Styles for the device line, the grid of test figures and the quoted answer.
        __builder.AddMarkupContent(128, "<style>\r\n    .asst-model__devices { margin-top: .75rem; font-family: var(--font-mono); font-size: .78rem; }\r\n    .asst-model__result { display: grid; grid-template-columns: repeat(auto-fit, minmax(7.5rem, 1fr)); gap: .5rem; margin: 1rem 0 .25rem; }\r\n    .asst-model__result > div { padding: .6rem .75rem; border-radius: var(--radius-sm); background: var(--surface-2); }\r\n    .asst-model__result dt { font-size: .7rem; letter-spacing: .06em; text-transform: uppercase; opacity: .7; }\r\n    .asst-model__result dd { margin: .15rem 0 0; font-family: var(--font-display); font-size: 1.35rem; font-weight: 800; }\r\n    .asst-model__answer { margin: .5rem 0 0; font-style: italic; opacity: .85; }\r\n</style>");
    }

    /// <summary>
    /// Two-step delete: the first call only arms the button and returns. The second call disarms
    /// it, resolves IAssistantService from a new async scope that is disposed after the awaited
    /// delete, and deletes every chat for the current household. It then drops the flow's
    /// conversation id so the chat view no longer points at a deleted conversation. If the delete
    /// throws, the button is already disarmed and _cleared stays false.
    /// </summary>
    private async Task ClearChatsAsync()
    {
        if (!_confirmClear)
        {
            _confirmClear = true;
            _cleared = false;
            return;
        }

        // Disarm before awaiting, so a failed or slow delete cannot be repeated by one more press.
        _confirmClear = false;
        await using var scope = Scopes.CreateAsyncScope();
        var assistant = scope.ServiceProvider.GetRequiredService<TeldaRex.Application.Assistant.IAssistantService>();
        await assistant.DeleteAllAsync(Session.HouseholdId);
        Flow.ConversationId = null;
        _cleared = true;
    }

    /// <summary>
    /// Static option table: Auto first, then the two fixed models, whose names and size hints come
    /// from AssistantModelChoice so the buttons match the intro text.
    /// </summary>
    private static readonly (AssistantModelSize Size, string Name, string Note)[] Options =
    [
        (AssistantModelSize.Auto,   "Automatic", "The larger model where this device has room for it."),
        (AssistantModelSize.Small,  AssistantModelChoice.Small.Name, $"{AssistantModelChoice.Small.SizeHint}. Quickest; fine on a phone."),
        (AssistantModelSize.Large,  AssistantModelChoice.Large.Name, $"{AssistantModelChoice.Large.SizeHint}. Better answers; needs 16 GB."),
    ];

    /// <summary>
    /// Paired with Dispose; the subscription lets store changes, such as download progress, redraw
    /// the card.
    /// </summary>
    protected override void OnInitialized() => Store.Changed += OnChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so the handler works
    /// whichever thread raises Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Stores the preference only and starts no download. The old test result and error are dropped
    /// because they describe the previous choice, even when the same size is picked again.
    /// </summary>
    private void Choose(AssistantModelSize size)
    {
        Prefs.AssistantModel = size;
        _test = null;
        _testError = null;
    }

    /// <summary>
    /// Progress, readiness and errors come back through Store.Changed, not through this task.
    /// </summary>
    private Task DownloadAsync() => Store.DownloadAsync();

    /// <summary>Runs a short test of the model and reports how fast it reads and writes, so there is something concrete to compare.</summary>
    private async Task TestAsync()
    {
        // Set before the first await so the render that follows shows "Testing…" with the button
        // disabled, preventing a second overlapping test.
        _testing = true;
        _testError = null;

        try
        {
            // Replaces the previous result only on success; on failure the older result is kept.
            _test = await Store.TestAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            _testError = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the button is re-enabled.
            _testing = false;
        }
    }

    /// <summary>
    /// Without this the store would keep a reference to the component and keep asking a disposed
    /// component to render.
    /// </summary>
    public void Dispose() => Store.Changed -= OnChanged;

    /// <summary>
    /// Used only by ClearChatsAsync, to get an assistant service with its own scope.
    /// </summary>
    [Inject] private IServiceScopeFactory Scopes { get; set; } = null!;
    /// <summary>
    /// Provides the household id whose chats are deleted.
    /// </summary>
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private AssistantFlow Flow { get; set; } = null!;
    [Inject] private AppPreferences Prefs { get; set; } = null!;
    /// <summary>
    /// Shared model state read on every render and changed by download and test.
    /// </summary>
    [Inject] private AssistantModelStore Store { get; set; } = null!;
}
