using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TeldaRex.App.Services;
using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

public partial class PolicyChat : ComponentBase, IDisposable
{
    [Parameter, EditorRequired]
    public Guid PolicyId { get; set; }

    /// <summary>Whether the policy PDF has been added; without it there is nothing to answer from.</summary>
    [Parameter]
    public bool HasDocument { get; set; }

    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private IPolicyDocumentService Docs { get; set; } = null!;
    [Inject] private IPolicyChatService Chat { get; set; } = null!;

    private List<PolicyChatMessageDto> _messages = [];
    private string _question = "";
    private string? _streaming;
    private string? _error;

    // The page a citation pointed at, pulled from the stored document on click.
    private string? _openText;
    private PageCitation? _openCitation;

    // Prompts offered for a policy nobody has asked about yet. Sent through the ordinary AskAsync path;
    // they are not stored anywhere of their own.
    private static readonly string[] Hints =
    [
        "What is covered and what is excluded?",
        "How do I make a claim?",
        "What happens if I miss a premium?",
        "When does this policy end or mature?",
    ];

    private bool _busy;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Reloads on every parameter change, so switching PolicyId swaps in that policy's history.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        var history = await Chat.HistoryAsync(Session.HouseholdId, PolicyId);
        _messages = [.. history];
    }

    private async Task OnKeyAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(_question) && !_busy)
        {
            await AskAsync(_question);
        }
    }

    private async Task AskAsync(string question)
    {
        // Both Enter and the send button reach here, so this guard stops a second question while
        // one is streaming.
        if (_busy || string.IsNullOrWhiteSpace(question)) return;

        _busy = true;
        _error = null;
        _question = "";
        // Shown immediately; the reload once the reply ends replaces it with the stored history.
        _messages.Add(new PolicyChatMessageDto(
            Guid.Empty, ChatRole.User, question.Trim(), [], null, DateTimeOffset.UtcNow));
        // An empty string shows the "Reading the pages…" bubble; null hides the live bubble
        // altogether.
        _streaming = "";
        _cts = new CancellationTokenSource();
        try
        {
            await foreach (var delta in Chat.AskAsync(Session.HouseholdId, PolicyId, question, _cts.Token))
            {
                _streaming += delta;
                // Without this, the text would only appear once the whole reply had arrived,
                // because Blazor re-renders after the handler finishes.
                StateHasChanged();
            }
        }
        catch (OperationCanceledException) { /* navigated away */ }
        catch (Exception ex) { _error = ex.Message; }
        finally
        {
            _streaming = null;
            _busy = false;
            // Runs even after an error or cancel, so the optimistic user message always gives way
            // to whatever history the service stored.
            await LoadAsync();
        }
    }

    private async Task OpenCitationAsync(PageCitation c)
    {
        // Clicking the citation that is already open closes the page panel instead of reloading
        // it.
        if (_openCitation == c)
        {
            _openCitation = null;
            _openText = null;
            return;
        }
        var pages = await Docs.PagesAsync(Session.HouseholdId, c.DocumentId);
        // Falls back to a note when the cited page number is not among the stored pages.
        _openText = pages.FirstOrDefault(p => p.PageNumber == c.PageNumber)?.Text ?? "(page text not available on this device)";
        _openCitation = c;
    }

    private async Task ClearAsync()
    {
        await Chat.ClearAsync(Session.HouseholdId, PolicyId);
        _openCitation = null;
        _openText = null;
        await LoadAsync();
    }

    /// <summary>
    /// Cancelling stops a reply that is still streaming when the component goes away; AskAsync
    /// swallows the resulting OperationCanceledException.
    /// </summary>
    public void Dispose() => _cts?.Cancel();
}
