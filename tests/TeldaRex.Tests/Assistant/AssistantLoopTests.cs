using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Assistant;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests.Assistant;

public class AssistantLoopTests
{
    /// <summary>
    /// Replies from a script, one reply per model turn, streamed in small pieces so the agent's
    /// hold-back of call text is the real streaming path. Records the turns it was shown.
    /// </summary>
    private sealed class ScriptModel(params string[] replies) : IAssistantModel
    {
        private int _next;
        public List<IReadOnlyList<AssistantTurn>> Seen { get; } = [];
        public bool IsAvailable => true;
        public string? UnavailableReason => null;
        public string? SourceLabel => "Test script";
        public bool IsSlow => false;

        public async IAsyncEnumerable<string> StreamAsync(AssistantPrompt prompt, IReadOnlyList<AssistantTurn> turns,
            int maxTokens, IProgress<string>? status = null, [EnumeratorCancellation] CancellationToken ct = default)
        {
            Seen.Add([.. turns]);
            var reply = replies[_next++];
            for (var i = 0; i < reply.Length; i += 5)
            {
                await Task.Yield();
                yield return reply.Substring(i, Math.Min(5, reply.Length - i));
            }
        }
    }

    private const string Calls = """
        <tool_call>
        {"name": "get_spending", "arguments": {"from": "2025-03-01", "to": "2025-03-31", "group_by": "category"}}
        </tool_call>
        <tool_call>
        {"name": "propose_transaction", "arguments": {"account": "salary", "date": "2025-03-14", "amount": 450, "direction": "out", "description": "Lunch", "category": "dining"}}
        </tool_call>
        """;

    private const string Answer = "You spent **₹1,750** in March, most of it on Groceries. I have prepared the lunch for you to confirm.";

    [Fact]
    public async Task A_question_runs_tools_on_the_household_and_stores_the_answer_and_proposal()
    {
        using var app = new TestApp();
        Guid householdId, accountId, diningId;
        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<TeldaRexDbContext>(scope);
            var household = new Household { Name = "Rao household" };
            var member = new Member { HouseholdId = household.Id, DisplayName = "Asha Rao", Relationship = RelationshipType.Self };
            var account = new Account { HouseholdId = household.Id, MemberId = member.Id, Name = "Salary", Type = AccountType.Savings, AssetClass = AssetClass.Cash };
            var groceries = new Category { HouseholdId = household.Id, Name = "Groceries", Kind = CategoryKind.Expense };
            var dining = new Category { HouseholdId = household.Id, Name = "Dining", Kind = CategoryKind.Expense };
            Transaction Txn(int month, int day, decimal amount, TransactionType type, string text, Category? category = null) => new()
            {
                HouseholdId = household.Id, AccountId = account.Id, PostedDate = new DateOnly(2025, month, day), Amount = amount,
                Type = type, Description = text, NormalizedDescriptionHash = text.ToLowerInvariant(), CategoryId = category?.Id,
            };
            db.AddRange(household, member, account, groceries, dining,
                Txn(3, 3, -1200m, TransactionType.Debit, "Big Basket", groceries),
                Txn(3, 9, -550.40m, TransactionType.Debit, "Cafe Lota", dining),
                // Not spending: a transfer, income, and a debit outside the asked month.
                Txn(3, 10, -5000m, TransactionType.Transfer, "To savings"),
                Txn(3, 1, 80000m, TransactionType.Salary, "Salary March"),
                Txn(2, 27, -999m, TransactionType.Debit, "Big Basket", groceries));
            await db.SaveChangesAsync();
            (householdId, accountId, diningId) = (household.Id, account.Id, dining.Id);
        }

        var model = new ScriptModel(Calls, Answer);
        var events = new List<AssistantEvent>();
        using (var scope = app.Services.CreateScope())
        {
            // The program's registrations supply the database, scopes and clock. The model is handed
            // in: AddTeldaRexInfrastructure registers IAssistantModel unconditionally after anything
            // the configure hook adds, so a registered test model would be shadowed.
            var service = ActivatorUtilities.CreateInstance<AssistantService>(scope.ServiceProvider, model);
            await foreach (var e in service.AskAsync(householdId, null, "  What did I spend in March?  ", page: null, webSearch: false))
                events.Add(e);
        }

        // Turn 1 saw only the trimmed question; turn 2 saw the call reply and the tool responses.
        Assert.Equal(2, model.Seen.Count);
        Assert.Equal([new AssistantTurn(ChatRole.User, "What did I spend in March?")], model.Seen[0]);
        var second = model.Seen[1];
        Assert.Equal([ChatRole.User, ChatRole.Assistant, ChatRole.User], second.Select(t => t.Role));
        var responses = second[2].Content.Split("</tool_response>", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(r => JsonDocument.Parse(r.Replace("<tool_response>", "")).RootElement).ToList();
        Assert.Equal(2, responses.Count);
        var spending = responses[0];
        // 1200 + 550.40 rounded: the transfer, the salary and February's debit are left out.
        Assert.Equal(1750m, spending.GetProperty("total_spent_inr").GetDecimal());
        Assert.Equal(2, spending.GetProperty("transactions").GetInt32());
        Assert.Equal(["Groceries:1200", "Dining:550"], spending.GetProperty("groups").EnumerateArray()
            .Select(g => $"{g.GetProperty("key").GetString()}:{g.GetProperty("amount_inr").GetDecimal()}"));
        Assert.Equal("prepared", responses[1].GetProperty("result").GetString());

        // The stream: chips for both tools, the proposal card, the answer text, then completion.
        Assert.Equal(["Spending · 1 Mar 2025 to 31 Mar 2025", "Prepared a task"],
            events.OfType<AssistantToolUsed>().Select(e => e.Tool.Label));
        var proposal = Assert.Single(events.OfType<AssistantProposed>()).Proposal;
        Assert.Equal("transaction", proposal.Kind);
        Assert.Equal(ProposalState.Open, proposal.State);
        Assert.Equal(accountId.ToString(), proposal.Args.GetProperty("account_id").GetString());
        Assert.Equal(diningId.ToString(), proposal.Args.GetProperty("category_id").GetString());
        Assert.Equal(450m, proposal.Args.GetProperty("amount").GetDecimal());
        Assert.Equal("2025-03-14", proposal.Args.GetProperty("date").GetString());
        Assert.Equal("out", proposal.Args.GetProperty("direction").GetString());
        Assert.DoesNotContain(events, e => e is AssistantTextReset);
        // No call text leaked into the visible reply.
        Assert.Equal(Answer, string.Concat(events.OfType<AssistantTextDelta>().Select(e => e.Text)));
        var completed = Assert.IsType<AssistantCompleted>(events[^1]);
        Assert.Equal(Answer, completed.Message.Content);

        // Stored: one conversation titled by the question, holding the question and the answer with
        // its tool chips and the open proposal.
        using (var scope = app.Services.CreateScope())
        {
            var service = ActivatorUtilities.CreateInstance<AssistantService>(scope.ServiceProvider, model);
            var conversation = Assert.Single(await service.ListAsync(householdId));
            Assert.Equal(completed.ConversationId, conversation.Id);
            Assert.Equal("What did I spend in March?", conversation.Title);
            var history = await service.HistoryAsync(householdId, conversation.Id);
            Assert.Equal([ChatRole.User, ChatRole.Assistant], history.Select(m => m.Role));
            Assert.Equal("What did I spend in March?", history[0].Content);
            var stored = history[1];
            Assert.Equal(completed.Message.Id, stored.Id);
            Assert.Equal(Answer, stored.Content);
            Assert.Equal("Test script", stored.Source);
            Assert.Equal(["get_spending", "propose_transaction"], stored.Tools.Select(t => t.Name));
            Assert.Equal(proposal, Assert.Single(stored.Proposals));
            Assert.Empty(await service.ListAsync(Guid.NewGuid()));
        }
    }
}
