using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.App.Assistant;
using TeldaRex.Application.Assistant;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Tests.Assistant;

public class AssistantLoopTests
{
    /// <summary>The program's clock held on 10 April 2025, so "last month" is March.</summary>
    private sealed class April10 : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => new(2025, 4, 10, 12, 0, 0, TimeSpan.Zero);
    }

    [Fact]
    public async Task A_question_runs_a_tool_on_the_household_and_a_prepared_entry_posts_once_confirmed()
    {
        // The program's composition with its own network-free model and a fixed clock.
        using var app = new TestApp(s => s.AddSingleton<IAssistantModel, ScriptedAssistantModel>().AddSingleton<TimeProvider, April10>());
        Guid householdId, cardId;
        using (var scope = app.Services.CreateScope())
        {
            var db = app.Get<TeldaRexDbContext>(scope);
            var household = new Household { Name = "Rao household" };
            var member = new Member { HouseholdId = household.Id, DisplayName = "Asha Rao", Relationship = RelationshipType.Self };
            var account = new Account { HouseholdId = household.Id, MemberId = member.Id, Name = "Salary", Type = AccountType.Savings, AssetClass = AssetClass.Cash };
            // The card is what the household context lists it as, so the model can prefer it for a spend.
            var card = new Account { HouseholdId = household.Id, MemberId = member.Id, Name = "HDFC Card", Type = AccountType.CreditCard, AssetClass = AssetClass.Cash };
            var groceries = new Category { HouseholdId = household.Id, Name = "Groceries", Kind = CategoryKind.Expense };
            var dining = new Category { HouseholdId = household.Id, Name = "Dining", Kind = CategoryKind.Expense };
            Transaction Txn(int month, int day, decimal amount, TransactionType type, string text, Category? category = null) => new()
            {
                HouseholdId = household.Id, AccountId = account.Id, PostedDate = new DateOnly(2025, month, day), Amount = amount,
                Type = type, Description = text, NormalizedDescriptionHash = text.ToLowerInvariant(), CategoryId = category?.Id,
            };
            db.AddRange(household, member, account, card, groceries, dining,
                Txn(3, 3, -1200m, TransactionType.Debit, "Big Basket", groceries),
                Txn(3, 9, -550.40m, TransactionType.Debit, "Cafe Lota", dining),
                // Not spending: a transfer, income, and a debit outside the asked month.
                Txn(3, 10, -5000m, TransactionType.Transfer, "To savings"),
                Txn(3, 1, 80000m, TransactionType.Salary, "Salary March"),
                Txn(2, 27, -999m, TransactionType.Debit, "Big Basket", groceries));
            await db.SaveChangesAsync();
            (householdId, cardId) = (household.Id, card.Id);
        }

        async Task<List<AssistantEvent>> Ask(Guid? conversationId, string question)
        {
            using var scope = app.Services.CreateScope();
            var events = new List<AssistantEvent>();
            await foreach (var e in app.Get<IAssistantService>(scope).AskAsync(householdId, conversationId, question, page: null, webSearch: false))
                events.Add(e);
            return events;
        }

        // Question -> get_spending over March -> an answer restating its figures. The transfer, the
        // salary and February's debit are left out: 1200 + 550.40 rounded.
        var spending = await Ask(null, "  What did I spend last month?  ");
        Assert.Equal("Spending · 1 Mar 2025 to 31 Mar 2025", Assert.Single(spending.OfType<AssistantToolUsed>()).Tool.Label);
        var answer = Assert.IsType<AssistantCompleted>(spending[^1]);
        Assert.Equal("You spent **₹1,750** from 2025-03-01 to 2025-03-31.\n\n- Most of it went on **Groceries**: ₹1,200", answer.Message.Content);
        Assert.Equal(answer.Message.Content, string.Concat(spending.OfType<AssistantTextDelta>().Select(e => e.Text)));

        // In the same chat, a spend to record -> propose_transaction on the card the context lists -> a card to confirm.
        var lunch = await Ask(answer.ConversationId, "I spent 450 on lunch");
        var proposal = Assert.Single(lunch.OfType<AssistantProposed>()).Proposal;
        Assert.Equal(("transaction", ProposalState.Open), (proposal.Kind, proposal.State));
        var done = Assert.IsType<AssistantCompleted>(lunch[^1]);
        Assert.Equal("It is ready for you to confirm: **Spent ₹450 · Lunch · HDFC Card · 10 Apr**. Nothing is saved until you press Save.", done.Message.Content);

        using (var scope = app.Services.CreateScope())
        {
            // Confirming: the add form posts the card's entry and the card is settled.
            var a = proposal.Args;
            await app.Get<ITransactionService>(scope).AddManyAsync(householdId, [new NewTransaction(
                Guid.Parse(a.GetProperty("account_id").GetString()!), DateOnly.Parse(a.GetProperty("date").GetString()!),
                -a.GetProperty("amount").GetDecimal(), a.GetProperty("description").GetString()!, null)]);
            var service = app.Get<IAssistantService>(scope);
            await service.SetProposalStateAsync(householdId, done.Message.Id, 0, ProposalState.Opened);

            var posted = await app.Get<TeldaRexDbContext>(scope).Transactions.AsNoTracking()
                .SingleAsync(t => t.HouseholdId == householdId && t.PostedDate == new DateOnly(2025, 4, 10));
            Assert.Equal((cardId, -450m, "Lunch"), (posted.AccountId, posted.Amount, posted.Description));

            // Stored: one chat titled by its first question, both exchanges with their tools and the settled card.
            var chat = Assert.Single(await service.ListAsync(householdId));
            Assert.Equal((answer.ConversationId, "What did I spend last month?"), (chat.Id, chat.Title));
            var history = await service.HistoryAsync(householdId, chat.Id);
            Assert.Equal([ChatRole.User, ChatRole.Assistant, ChatRole.User, ChatRole.Assistant], history.Select(m => m.Role));
            Assert.Equal(["get_spending", "propose_transaction"], history.Where(m => m.Role == ChatRole.Assistant).Select(m => m.Tools.Single().Name));
            Assert.Equal("Scripted · end-to-end", history[^1].Source);
            Assert.Equal(ProposalState.Opened, Assert.Single(history[^1].Proposals).State);
        }
    }
}
