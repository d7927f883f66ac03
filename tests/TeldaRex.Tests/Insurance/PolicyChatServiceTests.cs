/*
 * Checks that the policy chat sends the page that matches the question when the AI's character
 * budget cannot hold the whole policy. A six-page PDF is built in memory, then ingested and
 * committed through the policy document service. The chat is then asked about dental treatment,
 * and RecordingAi keeps the pages passed to StreamAnswerAsync. The app and household come from the
 * helpers in PolicyDocumentServiceTests.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TeldaRex.Tests.Insurance;

public class PolicyChatServiceTests
{
    /// <summary>
    /// Each inner array is one page and each string one line. Page 6 is the only page about dental
    /// treatment.
    /// </summary>
    private static readonly string[][] Pages =
    [
        ["Policy Schedule - Family Health Optima", "Policy Number 10002003", "Sum Insured 500000", "Policy Period 01-04-2026 to 31-03-2027"],
        ["Section 2 Premium. The premium is payable every year", "before its due date. A grace period of thirty days", "is allowed, and cover continues during it."],
        ["Section 3 Hospitalisation. In-patient care of at least", "24 hours is covered, with room rent, nursing and", "surgeon fees, up to the sum insured."],
        ["Section 4 Claims. Inform the insurer within 48 hours", "of admission. Cashless claims are settled at network", "hospitals; others are reimbursed on bills."],
        ["Section 5 Maternity. Childbirth expenses, caesarean", "delivery included, are covered after a waiting", "period of nine months from the start."],
        ["Section 6 Dental. Treatment of teeth and gums is", "excluded unless it follows an accident and needs", "admission to a hospital."],
    ];

    /// <summary>
    /// Each page is 595 by 842 points. Line i is drawn at y = 780 − 20i, so the third line sits at
    /// 740.
    /// </summary>
    private static byte[] PolicyPdf()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in Pages)
        {
            var page = builder.AddPage(595, 842);
            for (var i = 0; i < lines.Length; i++)
                page.AddText(lines[i], 12, new PdfPoint(50, 780 - 20 * i), font);
        }
        return builder.Build();
    }

    [Fact]
    public async Task The_page_about_the_question_is_among_those_sent_with_it()
    {
        var documents = Directory.CreateTempSubdirectory("teldarex-policies-").FullName;
        try
        {
            // Room for the schedule and two more pages of six.
            var ai = new RecordingAi(Pages.Take(3).Sum(p => string.Join('\n', p).Length));
            using var app = PolicyDocumentServiceTests.NewApp(documents);
            var householdId = await PolicyDocumentServiceTests.AddHouseholdAsync(app);

            Guid policyId;
            using (var scope = app.Services.CreateScope())
            {
                var service = app.Get<IPolicyDocumentService>(scope);
                var staged = await service.IngestAsync(householdId, new IngestFile("health-policy.pdf", PolicyPdf()));
                policyId = await service.CommitAsync(householdId, staged.DocumentId!.Value, new PolicyInput(
                    InsuranceCategory.HealthFamilyFloater, "Family Health Optima", null, "Star Health", null, null, null,
                    null, [], null, 18500m, PremiumFrequency.Yearly, null, null, null, null, null, null, null, "[]", "[]",
                    PolicyStatus.Active, null, null));
            }

            using (var scope = app.Services.CreateScope())
            {
                // Every page's chunk is stored with its 384-float vector.
                var chunks = await app.Get<TeldaRexDbContext>(scope).PolicyDocumentChunks.ToListAsync();
                // Each of pages 1 to 6 yields exactly one chunk, so the ordered page numbers equal
                // the range.
                Assert.Equal(Enumerable.Range(1, 6), chunks.Select(c => c.PageNumber).Order());
                // 384 floats at 4 bytes each give 1,536 bytes per stored embedding.
                Assert.All(chunks, c => Assert.Equal(384 * sizeof(float), c.Embedding.Length));

                // ActivatorUtilities takes the RecordingAi as an explicit argument and resolves
                // the rest of the constructor from the scope, so the chat talks to this recorder.
                var chat = ActivatorUtilities.CreateInstance<PolicyChatService>(scope.ServiceProvider, ai);
                // The stream must be drained, because the async iterator body, and with it the
                // recording of the context, runs only when it is enumerated.
                await foreach (var _ in chat.AskAsync(householdId, policyId, "Will the insurer pay for a root canal at my dentist?")) { }
            }

            // Three pages fit the budget, and one of them must be page 6. That shows the chosen
            // pages follow the question and are not simply the first three pages.
            Assert.Equal(3, ai.Context.Count);
            Assert.Contains(ai.Context, p => p.PageNumber == 6);
        }
        finally
        {
            Directory.Delete(documents, recursive: true);
        }
    }

    /// <summary>An AI that is on, reads nothing from the document and records the pages sent with a question.</summary>
    private sealed class RecordingAi(int budget) : IInsuranceAi
    {
        public IReadOnlyList<DocumentPageText> Context { get; private set; } = [];
        public bool IsEnabled => true;
        public string SourceLabel => "Test AI";
        public int ContextBudgetChars => budget;

        public Task<InsurancePolicyDraft> ExtractAsync(IReadOnlyList<DocumentPageText> pages, CancellationToken ct = default) =>
            throw new NotSupportedException("Not read in this test.");

        public async IAsyncEnumerable<string> StreamAnswerAsync(string question, IReadOnlyList<ChatTurn> history,
            IReadOnlyList<DocumentPageText> context, [EnumeratorCancellation] CancellationToken ct = default)
        {
            Context = context;
            await Task.Yield();
            yield return "See the policy.";
        }
    }
}
