/*
 * Runs PdfPigUnlockService on PDFs from the test Data folder and checks the UnlockOutcome, the
 * chosen password and pattern, and the returned bytes. A locked file is tried against candidate
 * lists in order, and only the lowercase candidate opens it. A plain file passes through
 * unchanged. The last test feeds PasswordCandidateGenerator's list straight into the unlock, so
 * the generator and the unlocker are checked together.
 */
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Ingestion.Unlock;
using UglyToad.PdfPig;

namespace TeldaRex.Tests.Infrastructure.Unlock;

public class PdfUnlockTests
{
    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    /// <summary>
    /// Opens the bytes with PdfPig and fails if they are still encrypted, so a successful unlock
    /// must return a copy that reads with no password.
    /// </summary>
    private static string TextOf(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        Assert.False(document.IsEncrypted);
        return string.Join(" ", document.GetPages().Select(p => p.Text));
    }

    [Fact]
    public void A_locked_pdf_opens_with_the_right_candidate_into_a_copy_that_needs_no_password()
    {
        var locked = Data("locked128.pdf");

        // The uppercase candidate is listed first and does not open the file. The expected result
        // therefore shows that the service moves on through the list instead of stopping at the
        // first failure.
        var result = new PdfPigUnlockService().Unlock(locked,
            [new PasswordCandidate("ANAN0101", "NAME4 upper + ddMM"), new PasswordCandidate("anan0101", "name4 lower + ddMM")]);

        Assert.Equal(UnlockOutcome.DecryptedWithPassword, result.Outcome);
        Assert.True(result.Succeeded);
        Assert.Equal("anan0101", result.Password);
        Assert.Equal("name4 lower + ddMM", result.Pattern);
        Assert.NotEqual(locked, result.Content);
        Assert.Contains("Statement of account", TextOf(result.Content));
    }

    [Fact]
    public void A_locked_pdf_with_only_a_wrong_password_needs_a_password()
    {
        var locked = Data("locked128.pdf");

        var result = new PdfPigUnlockService().Unlock(locked, [new PasswordCandidate("anan0102", "name4 lower + ddMM")]);

        Assert.Equal(UnlockOutcome.NeedsPassword, result.Outcome);
        Assert.False(result.Succeeded);
        Assert.Null(result.Password);
        Assert.Equal(locked, result.Content);
    }

    [Fact]
    public void A_plain_pdf_is_not_encrypted_and_passes_through_unchanged()
    {
        var plain = Data("plain.pdf");

        var result = new PdfPigUnlockService().Unlock(plain, [new PasswordCandidate("anan0101", "name4 lower + ddMM")]);

        Assert.Equal(UnlockOutcome.NotEncrypted, result.Outcome);
        Assert.Null(result.Password);
        Assert.Equal(plain, result.Content);
        Assert.Contains("Statement of account", TextOf(result.Content));
    }

    [Fact]
    public void Icici_recipe_comes_first_and_the_generated_candidates_open_the_statement()
    {
        var candidates = new PasswordCandidateGenerator().Generate(new PasswordInput(
            ["Ananya Sharma"], new DateOnly(1990, 1, 1), BankProfile.Icici, StatementKind.BankAccount,
            AccountNumber: "000401234567"));

        // From the name and the birth date, the first candidate must be "anan0101": the first four
        // letters in lower case, then day and month. "01011990" (day, month, year) must also
        // appear, and no password may occur twice.
        Assert.Equal(new PasswordCandidate("anan0101", "name4 lower + ddMM"), candidates[0]);
        Assert.Equal(candidates.Count, candidates.Select(c => c.Password).Distinct().Count());
        Assert.Contains(new PasswordCandidate("01011990", "ddMMyyyy"), candidates);

        var result = new PdfPigUnlockService().Unlock(Data("locked128.pdf"), candidates);

        Assert.Equal(UnlockOutcome.DecryptedWithPassword, result.Outcome);
        Assert.Equal("anan0101", result.Password);
        Assert.Contains("Statement of account", TextOf(result.Content));
    }
}
