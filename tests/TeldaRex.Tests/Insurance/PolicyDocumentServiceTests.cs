/*
 * Drives IPolicyDocumentService end to end against a TestApp database and a temporary folder for
 * kept PDFs. The first test ingests a generated two-page PDF with no AI extraction and gets back
 * an empty draft marked Manual. It commits a hand-filled PolicyInput, then checks the saved
 * policy, the insurer, the document record, the page texts, the kept file named by its SHA-256,
 * and its listing on the device. The second test gives a locked PDF with no password, then with a
 * wrong one, and checks that nothing reaches the database or the folder. The policy chat tests
 * reuse NewApp and AddHouseholdAsync.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Insurance;
using TeldaRex.Application.Sync;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Persistence;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TeldaRex.Tests.Insurance;

public class PolicyDocumentServiceTests
{
    /// <summary>
    /// What the program's own registrations lack for the policy-document service: a folder for kept
    /// PDFs, and a cloud store (TeldaRex.Infrastructure's AddCloudSync needs a signed-in identity to resolve).
    /// </summary>
    internal static TestApp NewApp(string documents) => new(s =>
    {
        // The folder comes from the caller, so each test can use its own temporary directory and
        // delete it afterwards.
        s.AddSingleton(new PolicyDocumentLocation(documents));
        s.AddSingleton<ICloudSyncStore, NoDrive>();
    });

    /// <summary>
    /// Saves a bare household in its own scope and returns its Id, so the scopes that follow start
    /// from a committed row.
    /// </summary>
    internal static async Task<Guid> AddHouseholdAsync(TestApp app)
    {
        using var scope = app.Services.CreateScope();
        var db = app.Get<TeldaRexDbContext>(scope);
        var household = new Household { Name = "Rao family" };
        db.Add(household);
        await db.SaveChangesAsync();
        return household.Id;
    }

    internal static byte[] PolicyPdf()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var first = builder.AddPage(595, 842);
        first.AddText("Policy Schedule - Family Health Optima", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 780), font);
        first.AddText("Policy Number 10002003", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 760), font);
        first.AddText("Sum Insured 500000", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 740), font);
        var second = builder.AddPage(595, 842);
        second.AddText("Nominee Ravi Rao", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 780), font);
        second.AddText("Policy Period 01-04-2026 to 31-03-2027", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 760), font);
        return builder.Build();
    }

    [Fact]
    public async Task A_policy_pdf_is_staged_with_ai_off_and_committed_as_a_policy()
    {
        var documents = Directory.CreateTempSubdirectory("teldarex-policies-").FullName;
        try
        {
            using var app = NewApp(documents);
            var householdId = await AddHouseholdAsync(app);
            var pdf = PolicyPdf();
            // The lower-case hex SHA-256 of the exact bytes. It is later matched against
            // FileSha256 and against the kept file's name.
            var sha = Convert.ToHexStringLower(SHA256.HashData(pdf));

            Guid documentId, policyId;
            using (var scope = app.Services.CreateScope())
            {
                var service = app.Get<IPolicyDocumentService>(scope);
                var staged = await service.IngestAsync(householdId, new IngestFile("health-policy.pdf", pdf));

                Assert.Equal(PolicyIngestStatus.Staged, staged.Status);
                Assert.Null(staged.PolicyId);
                // With no extraction the draft is empty, marked Manual and carries one warning.
                // The document is still staged and has an Id.
                var draft = Assert.IsType<InsurancePolicyDraft>(staged.Draft);
                Assert.Equal("Manual", draft.Source);
                Assert.True(draft.IsEmpty);
                Assert.Single(draft.Warnings);
                documentId = staged.DocumentId!.Value;
                // GetDraftAsync must give null for this staged document, even though IngestAsync
                // returned a draft.
                Assert.Null(await service.GetDraftAsync(householdId, documentId));

                // On the empty draft, each ?? fallback supplies the value a reviewer would type.
                // Fields without a fallback, such as Uin or GracePeriodDays, pass the draft's
                // value unchanged.
                var reviewed = new PolicyInput(
                    draft.Category ?? InsuranceCategory.HealthFamilyFloater,
                    draft.PlanName ?? "Family Health Optima",
                    null,
                    draft.InsurerName ?? "Star Health",
                    null,
                    draft.PolicyNumber ?? "10002003",
                    draft.Uin,
                    draft.SumAssured ?? 500000m,
                    draft.InsuredNames,
                    draft.Nominee ?? "Ravi Rao",
                    draft.PremiumAmount ?? 18500m,
                    draft.PremiumFrequency ?? PremiumFrequency.Yearly,
                    draft.NextPremiumDueDate ?? new DateOnly(2027, 4, 1),
                    draft.GracePeriodDays,
                    draft.PremiumPayingTermYears,
                    draft.StartDate ?? new DateOnly(2026, 4, 1),
                    draft.PolicyTermYears,
                    draft.MaturityDate,
                    draft.EndDate ?? new DateOnly(2027, 3, 31),
                    "[]",
                    "[]",
                    PolicyStatus.Active,
                    null,
                    null,
                    draft.OverallConfidence);
                // CommitAsync links the staged document to the new policy and returns the policy
                // Id, which the document row is checked against below.
                policyId = await service.CommitAsync(householdId, documentId, reviewed);
            }

            using (var scope = app.Services.CreateScope())
            {
                var db = app.Get<TeldaRexDbContext>(scope);
                // Include loads the Institution that commit created from the insurer name, with
                // Kind set to Insurer.
                var policy = await db.InsurancePolicies.Include(p => p.Institution).SingleAsync();
                Assert.Equal(policyId, policy.Id);
                Assert.Equal(householdId, policy.HouseholdId);
                Assert.Equal(InsuranceCategory.HealthFamilyFloater, policy.Category);
                Assert.Equal("Family Health Optima", policy.PlanName);
                Assert.Equal("Star Health", policy.Institution?.DisplayName);
                Assert.Equal(InstitutionKind.Insurer, policy.Institution?.Kind);
                Assert.Equal("10002003", policy.PolicyNumber);
                Assert.Equal(500000m, policy.SumAssured);
                Assert.Equal("Ravi Rao", policy.Nominee);
                Assert.Equal(18500m, policy.PremiumAmount);
                Assert.Equal(PremiumFrequency.Yearly, policy.PremiumFrequency);
                // The input passed only the draft's GracePeriodDays, yet the saved policy must
                // hold 30.
                Assert.Equal(30, policy.GracePeriodDays);
                Assert.Equal(new DateOnly(2027, 4, 1), policy.NextPremiumDueDate);
                Assert.Equal(new DateOnly(2027, 3, 31), policy.EndDate);
                Assert.Equal("[]", policy.RidersJson);
                Assert.Empty(policy.InsuredNames);
                Assert.Equal(PolicyStatus.Active, policy.Status);
                // No paying account, so no premium bill is scheduled.
                Assert.Empty(await db.ScheduledTransactions.ToListAsync());

                // There is one document row, now Committed and linked to the policy. It keeps the
                // file name, hash, byte size and page count, and its source and raw JSON match the
                // empty manual draft.
                var doc = await db.PolicyDocuments.SingleAsync();
                Assert.Equal(documentId, doc.Id);
                Assert.Equal(policyId, doc.PolicyId);
                Assert.Equal(DocumentExtractionStatus.Committed, doc.Status);
                Assert.Equal("health-policy.pdf", doc.FileName);
                Assert.Equal(sha, doc.FileSha256);
                Assert.Equal(pdf.LongLength, doc.SizeBytes);
                Assert.Equal(2, doc.PageCount);
                Assert.Equal("Manual", doc.ExtractionSource);
                Assert.Null(doc.RawExtractionJson);
                Assert.Null(doc.CloudBlobName);
                Assert.Null(doc.CloudUploadedUtc);

                // Pages are numbered from 1 and carry the household Id. Each page's text is its
                // lines joined by '\n' in drawing order.
                var pages = await db.PolicyDocumentPages.Where(p => p.DocumentId == documentId)
                    .OrderBy(p => p.PageNumber).ToListAsync();
                Assert.Equal([1, 2], pages.Select(p => p.PageNumber));
                Assert.All(pages, p => Assert.Equal(householdId, p.HouseholdId));
                Assert.Equal("Policy Schedule - Family Health Optima\nPolicy Number 10002003\nSum Insured 500000", pages[0].Text);
                Assert.Equal("Nominee Ravi Rao\nPolicy Period 01-04-2026 to 31-03-2027", pages[1].Text);

                // The kept copy sits on the device under its hash.
                Assert.Equal(pdf, await File.ReadAllBytesAsync(Path.Combine(documents, sha + ".pdf")));
                // With the file kept on disk and nothing uploaded, the single listed document must
                // be placed on the Device.
                var listed = Assert.Single(await app.Get<IPolicyDocumentService>(scope).ListForPolicyAsync(householdId, policyId));
                Assert.Equal(DocumentPlace.Device, listed.Where);
            }
        }
        finally
        {
            // The delete runs in finally, so a failed assert still removes the folder. The app's
            // using ends inside try, so the app is disposed before this runs.
            Directory.Delete(documents, recursive: true);
        }
    }

    [Fact]
    public async Task A_password_protected_pdf_without_its_password_is_refused_and_leaves_nothing_behind()
    {
        var documents = Directory.CreateTempSubdirectory("teldarex-policies-").FullName;
        try
        {
            using var app = NewApp(documents);
            var householdId = await AddHouseholdAsync(app);
            // The same locked PDF that the unlock tests open.
            var locked = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "locked128.pdf"));

            using var scope = app.Services.CreateScope();
            var service = app.Get<IPolicyDocumentService>(scope);

            // With no password at all, the service refuses before staging: no document Id, no
            // draft and a prompt to enter the password.
            var none = await service.IngestAsync(householdId, new IngestFile("policy.pdf", locked));
            Assert.Equal(PolicyIngestStatus.NeedsPassword, none.Status);
            Assert.Null(none.DocumentId);
            Assert.Null(none.Draft);
            Assert.Equal("This PDF is password-protected. Enter its password to continue.", none.Message);

            // A wrong password together with a list holding ANAN0101, which did not open this file
            // in the unlock tests, still fails. The message changes, which tells a failed try
            // apart from no try.
            var wrong = await service.IngestAsync(householdId, new IngestFile("policy.pdf", locked), "anan0102", ["ANAN0101"]);
            Assert.Equal(PolicyIngestStatus.NeedsPassword, wrong.Status);
            Assert.Null(wrong.DocumentId);
            Assert.Equal("That password didn't open the PDF. Try again.", wrong.Message);

            var db = app.Get<TeldaRexDbContext>(scope);
            // Neither refusal leaves a document row, a page row or a file in the folder.
            Assert.Empty(await db.PolicyDocuments.ToListAsync());
            Assert.Empty(await db.PolicyDocumentPages.ToListAsync());
            Assert.Empty(Directory.EnumerateFileSystemEntries(documents));
        }
        finally
        {
            Directory.Delete(documents, recursive: true);
        }
    }

    /// <summary>A device with no cloud drive signed in: nothing is available, so nothing is ever uploaded.</summary>
    private sealed class NoDrive : ICloudSyncStore
    {
        /// <summary>
        /// Only IsAvailableAsync answers, with false. Each other member throws
        /// InvalidOperationException, so any call past the availability check surfaces as an
        /// exception.
        /// </summary>
        public Task<bool> IsAvailableAsync(CancellationToken ct = default) => Task.FromResult(false);
        public Task<CloudBlobInfo> GetInfoAsync(string blobName, CancellationToken ct = default) => throw new InvalidOperationException("No drive.");
        public Task DownloadAsync(string blobName, string destinationPath, CancellationToken ct = default) => throw new InvalidOperationException("No drive.");
        public Task<CloudBlobInfo> UploadAsync(string blobName, string sourcePath, string? ifMatch, CancellationToken ct = default) => throw new InvalidOperationException("No drive.");
        public Task<IReadOnlyList<CloudBlob>> ListAsync(string namePrefix, CancellationToken ct = default) => throw new InvalidOperationException("No drive.");
        public Task DeleteAsync(string blobName, CancellationToken ct = default) => throw new InvalidOperationException("No drive.");
    }
}
