using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

/// <summary>
/// The chat runtime: owns the conversations, runs the agent (model → tools → model) to a final answer,
/// and persists the exchange. Progress is streamed as the agent runs.
/// </summary>
public sealed class AssistantService : IAssistantService
{
    /// <summary>How much of the conversation's tail rides along with a turn.</summary>
    public const int HistoryTurns = 6;

    /// <summary>A new conversation's title is its opening question, trimmed to a tidy card width.</summary>
    public const int TitleLength = 60;

    private readonly ITeldaRexDbContext _db;
    private readonly IAssistantModel _model;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _clock;

    /// <summary>The active model.</summary>
    public IAssistantModel Model => _model;

    public AssistantService(ITeldaRexDbContext db, IAssistantModel model, IServiceScopeFactory scopes, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
        _model = model;
        _scopes = scopes;
    }

    /// <summary>Conversations, newest first.</summary>
    public async Task<IReadOnlyList<AssistantConversationSummary>> ListAsync(Guid householdId, CancellationToken ct = default)
    {
        var rows = await _db.AssistantConversations.AsNoTracking()
            .Where(c => c.HouseholdId == householdId)
            .Select(c => new { c.Id, c.Title, c.LastMessageUtc })
            .ToListAsync(ct);
        // Ordering happens in memory after the fetch. The Id tie-break keeps conversations with
        // equal timestamps in a stable order.
        return [.. rows.OrderByDescending(c => c.LastMessageUtc).ThenByDescending(c => c.Id)
            .Select(c => new AssistantConversationSummary(c.Id, c.Title, c.LastMessageUtc))];
    }

    /// <summary>The whole record of one conversation, oldest first.</summary>
    public async Task<IReadOnlyList<AssistantMessageDto>> HistoryAsync(Guid householdId, Guid conversationId, CancellationToken ct = default)
    {
        var rows = await _db.AssistantMessages.AsNoTracking()
            .Where(m => m.HouseholdId == householdId && m.ConversationId == conversationId)
            .ToListAsync(ct);
        // Id breaks ties between messages that share a CreatedUtc.
        return [.. rows.OrderBy(m => m.CreatedUtc).ThenBy(m => m.Id).Select(ToDto)];
    }

    /// <summary>Runs one question as a <see cref="IAsyncEnumerable{T}"/> of progress: the conversation is
    /// created on the first question and persisted as the turn proceeds.</summary>
    public async IAsyncEnumerable<AssistantEvent> AskAsync(Guid householdId, Guid? conversationId, string question, PageContext? page, bool webSearch, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A blank question yields no events and creates or stores nothing.
        question = question.Trim();
        if (question.Length == 0) { yield break; }
        if (!_model.IsAvailable)
        {
            throw new InvalidOperationException(_model.UnavailableReason ?? "The assistant is not available.");
        }
        var now = _clock.GetUtcNow();

        // A conversation belonging to another household is treated the same as a missing one.
        var conversation = conversationId is { } id
            ? await _db.AssistantConversations.FirstOrDefaultAsync(c => c.Id == id && c.HouseholdId == householdId, ct)
              ?? throw new InvalidOperationException("That chat no longer exists.")
            : null;

        var created = conversation is null;
        conversation ??= new AssistantConversation
        {
            HouseholdId = householdId,
            Title = TitleFrom(question),
            LastMessageUtc = now,
        };
        if (created)
        {
            _db.AssistantConversations.Add(conversation);
        }

        // History is read before the pending user message is saved, and without tracking, so it
        // never includes the new question. The question reaches the agent as a separate argument
        // instead.
        var history = conversationId is null
            ? []
            : await HistoryAsync(householdId, conversation.Id, ct);

        _db.AssistantMessages.Add(new AssistantMessage
        {
            HouseholdId = householdId,
            ConversationId = conversation.Id,
            Role = ChatRole.User,
            Content = question,
            // What the user was looking at, capped at 200 characters.
            PageContext = (page?.Describe()) is { } described
                ? described.Length > 200 ? described[..200] : described
                : null,
        });
        conversation.LastMessageUtc = now;
        // The question and the new conversation are stored before the agent runs, so they stay
        // recorded even if the run throws or is cancelled.
        await _db.SaveChangesAsync(ct);

        // The tools answer for the household that asked; the local date is the model's clock.
        var today = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

        var tools = new AssistantTools(_scopes, householdId, today, webSearch);

        var prompt = new AssistantPrompt(AssistantInstructions.Fixed, AssistantInstructions.Context(today, await tools.With(tools.GetContextAsync), page));
        // The agent opens with the tail of the recorded history.
        var recent = history
            .Where(m => m.Content.Length > 0)
            .TakeLast(HistoryTurns)
            .Select(m => new AssistantTurn(m.Role, m.Content))
            .ToList();

        var run = new AssistantRunResult();
        // If the consumer stops enumerating early, execution never reaches the code after this
        // loop, so no assistant message is saved and LastMessageUtc keeps the question's time.
        // Await using still disposes the agent's enumerator in that case.
        await using (var stream = new AssistantAgent(_model).RunAsync(prompt, recent, question, tools, run, ct).GetAsyncEnumerator())
        {
            while (await stream.MoveNextAsync())
            {
                yield return stream.Current;
            }
        }

        var answer = new AssistantMessage
        {
            HouseholdId = householdId,
            ConversationId = conversation.Id,
            Role = ChatRole.Assistant,
            Content = run.Answer,
            Source = _model.SourceLabel,
            ToolsJson = AssistantJson.Write(run.Tools),
            ProposalsJson = AssistantJson.Write(run.Proposals),
        };
        _db.AssistantMessages.Add(answer);
        // The clock is read again rather than reusing now, so the conversation sorts by when the
        // answer finished.
        conversation.LastMessageUtc = _clock.GetUtcNow();
        await _db.SaveChangesAsync(ct);

        yield return new AssistantCompleted(conversation.Id, ToDto(answer));
    }

    /// <summary>Rename one conversation.</summary>
    public async Task RenameAsync(Guid householdId, Guid conversationId, string title, CancellationToken ct = default)
    {
        var conversation = await _db.AssistantConversations.FirstOrDefaultAsync(
            c => c.Id == conversationId && c.HouseholdId == householdId, ct);
        // Unknown conversations and blank titles are ignored without an error.
        if (conversation is null || string.IsNullOrWhiteSpace(title))
        {
            return;
        }
        // Renamed titles are trimmed and capped at 120 characters, which is longer than the 60
        // used for generated titles.
        conversation.Title = title.Trim().Length > 120 ? title.Trim()[..120] : title.Trim();
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Delete one conversation and its messages.</summary>
    public async Task DeleteAsync(Guid householdId, Guid conversationId, CancellationToken ct = default)
    {
        // Messages are deleted before their conversation, so a conversation row is not removed
        // while its messages remain. Both filters include the household, so another household's
        // ids match nothing.
        await _db.AssistantMessages.Where(m => m.HouseholdId == householdId && m.ConversationId == conversationId).ExecuteDeleteAsync(ct);
        await _db.AssistantConversations.Where(c => c.HouseholdId == householdId && c.Id == conversationId).ExecuteDeleteAsync(ct);
    }

    /// <summary>Delete every conversation for this household.</summary>
    public async Task DeleteAllAsync(Guid householdId, CancellationToken ct = default)
    {
        await _db.AssistantMessages.Where(m => m.HouseholdId == householdId).ExecuteDeleteAsync(ct);
        await _db.AssistantConversations.Where(c => c.HouseholdId == householdId).ExecuteDeleteAsync(ct);
    }

    /// <summary>Mark a stored proposal as applied or cancelled.</summary>
    public async Task SetProposalStateAsync(Guid householdId, Guid messageId, int index, ProposalState state, CancellationToken ct = default)
    {
        var message = await _db.AssistantMessages.FirstOrDefaultAsync(m => m.Id == messageId && m.HouseholdId == householdId, ct);
        if (message is null)
        {
            return;
        }
        var proposals = AssistantJson.Read<AssistantProposal>(message.ProposalsJson).ToList();
        // An out-of-range index is ignored, and so is a message whose proposals list is empty.
        if (index < 0 || index >= proposals.Count)
        {
            return;
        }
        // The with expression produces a changed copy, so the list entry is replaced and the whole
        // list is serialized again.
        proposals[index] = proposals[index] with { State = state };
        message.ProposalsJson = AssistantJson.Write(proposals);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>The conversation's first question, trimmed: line endings turned into spaces, length capped on
    /// a word boundary.</summary>
    public static string TitleFrom(string question)
    {
        var text = question.ReplaceLineEndings(" ").Trim();
        if (text.Length <= TitleLength)
        {
            return text;
        }
        // This searches backward from index 60, inclusive, for the last space at or before the
        // limit.
        var cut = text.LastIndexOf(' ', TitleLength);
        // A break is only used past index 20. Otherwise the text is cut hard at 60. For example, a
        // 90-character question whose last space at or before 60 is at 48 becomes its first 48
        // characters, with trailing , . ; : removed, plus "…".
        return text[..(cut > 20 ? cut : TitleLength)].TrimEnd(',', '.', ';', ':') + "…";
    }

    private static AssistantMessageDto ToDto(AssistantMessage m) => new(
        m.Id,
        m.Role,
        m.Content,
        AssistantJson.Read<AssistantToolUse>(m.ToolsJson),
        AssistantJson.Read<AssistantProposal>(m.ProposalsJson),
        m.PageContext,
        m.Source,
        m.CreatedUtc);
}
