using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Categorization;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion;

/// <summary>
/// Orchestrates the ingestion pipeline: detect → unlock → extract → (fallback) →
/// categorize → stage. Deterministic parsers run first and AI is the fallback: it only
/// kicks in when the deterministic result comes up empty, detection is uncertain, or no
/// parser produced a result. Transactions are categorized right after extraction, so
/// uncategorized rows show with their suggested category rather than empty. Nothing
/// money-relevant is persisted until the user confirms via <see cref="StatementCommitService"/>.
/// </summary>
public sealed class StatementIngestionService : IStatementIngestionService
{
    private readonly ITeldaRexDbContext _db;
    private readonly IStatementFormatDetector _detector;
    private readonly IPdfUnlockService _unlockService;
    private readonly IPdfTextExtractor _textExtractor;
    private readonly IEnumerable<IStatementParser> _parsers;
    private readonly IEnumerable<IEquityStatementParser> _equityParsers;
    private readonly IAiExtractor _aiExtractor;
    private readonly IPasswordCandidateGenerator _passwordGenerator;
    private readonly AiOptions _aiOptions;
    private readonly ITransactionCategorizer _categorizer;
    private readonly IInsuranceDocumentDetector? _insuranceDetector;

    public StatementIngestionService(
        ITeldaRexDbContext db,
        IStatementFormatDetector detector,
        IPdfUnlockService unlockService,
        IPdfTextExtractor textExtractor,
        IEnumerable<IStatementParser> parsers,
        IEnumerable<IEquityStatementParser> equityParsers,
        IAiExtractor aiExtractor,
        IPasswordCandidateGenerator passwordGenerator,
        AiOptions aiOptions,
        ITransactionCategorizer categorizer,
        // Optional: when absent, insurance PDFs just fall through to the normal pipeline.
        IInsuranceDocumentDetector? insuranceDetector = null)
    {
        _db = db;
        _detector = detector;
        _unlockService = unlockService;
        _textExtractor = textExtractor;
        _parsers = parsers;
        _equityParsers = equityParsers;
        _aiExtractor = aiExtractor;
        _passwordGenerator = passwordGenerator;
        _aiOptions = aiOptions;
        _categorizer = categorizer;
        _insuranceDetector = insuranceDetector;
    }

    public async Task<IngestionResult> IngestAsync(
        IngestFile file,
        PasswordInput? passwordInput,
        Guid householdId,
        string? explicitPassword = null,
        IReadOnlyList<string>? knownPasswords = null,
        CancellationToken ct = default)
    {
        // The hash covers the raw uploaded bytes, before any unlocking. Only a byte-identical
        // re-upload matches; a re-saved or re-encrypted copy of the same statement gets a new
        // hash.
        var sha = Convert.ToHexStringLower(SHA256.HashData(file.Content));

        // Idempotency: a file already imported and committed is not re-imported. If a previous
        // run got as far as staging but was never committed, its staging rows are stranded with
        // no way to finish them — clear those and re-ingest so the statement isn't stuck.
        var existingImports = await _db.StatementImports
            .Where(s => s.HouseholdId == householdId && s.FileSha256 == sha).ToListAsync(ct);
        // A committed row wins even when stale staged or failed rows share the hash.
        if (existingImports.Any(s => s.Status == ImportStatus.Committed))
        {
            return new IngestionResult(IngestionStatus.AlreadyImported, null, null,
                "This statement was already imported and committed.");
        }
        if (existingImports.Count > 0)
        {
            // This also removes earlier Failed rows written by FailAsync, so a retry of a file
            // that failed starts with no leftover record.
            _db.StatementImports.RemoveRange(existingImports);
            await _db.SaveChangesAsync(ct);
        }

        var detection = _detector.Detect(file);
        if (detection.DocumentKind != DocumentKind.Pdf)
        {
            return await FailAsync(file, sha, householdId, detection,
                "Only PDF statements are supported in this version.", ct);
        }

        // Candidates go in this order: the typed password, then saved account passwords, then
        // generated guesses. Null or empty strings are dropped, never tried.
        var candidates = new List<PasswordCandidate>();
        if (!string.IsNullOrEmpty(explicitPassword))
            candidates.Add(new PasswordCandidate(explicitPassword, "user-entered"));
        if (knownPasswords is not null)
            candidates.AddRange(knownPasswords.Where(p => !string.IsNullOrEmpty(p))
                .Select(p => new PasswordCandidate(p, "saved-account-password")));
        if (passwordInput is not null)
            candidates.AddRange(_passwordGenerator.Generate(passwordInput));

        var unlock = _unlockService.Unlock(file.Content, candidates);
        // No import row is written here, so asking for a password and retrying leaves nothing to
        // clean up. The message depends on whether the user typed a password.
        if (unlock.Outcome == UnlockOutcome.NeedsPassword)
        {
            return new IngestionResult(IngestionStatus.NeedsPassword, null, null,
                string.IsNullOrEmpty(explicitPassword)
                    ? "This PDF is password-protected. Enter its password to continue."
                    : "That password didn't open the PDF. Try again.");
        }
        if (!unlock.Succeeded)
        {
            return await FailAsync(file, sha, householdId, detection,
                "Could not read the PDF — it may be corrupt.", ct);
        }

        PdfTextModel text;
        // Any extractor exception becomes a Failed import carrying the exception message.
        try { text = _textExtractor.Extract(unlock.Content, unlock.Password); }
        catch (Exception ex)
        {
            return await FailAsync(file, sha, householdId, detection,
                $"Failed to read PDF text: {ex.Message}", ct);
        }
        // Detection is refined with the text before the insurance check and parser selection use
        // it.
        detection = _detector.RefineWithText(detection, text.FullText);

        // An insurance policy (policy schedule — premium/cover/term) is mistaken for a bank
        // statement because it has "account/period" wording. Bail out with a pointer to the
        // Insurance section instead of staging a doomed parse. Checked before the equity
        // parser, which only triggers on securities wording a policy won't have.
        if (_insuranceDetector?.LooksLikePolicy(text.FullText) == true)
        {
            return new IngestionResult(IngestionStatus.InsurancePolicy, null, null,
                "This looks like an insurance policy, not a statement. Open it in Insurance to add the policy.");
        }

        // Equity / broker contract notes & portfolio statements: deterministic only, so stage
        // them for review and let the user confirm before anything is committed.
        var equityParser = _equityParsers.FirstOrDefault(p => p.CanParse(text));
        if (equityParser is not null)
        {
            var portfolio = equityParser.Parse(text);
            // Equity imports skip categorization and AI entirely. Their period comes from the
            // parsed portfolio, not from detection.
            var eqImport = new StatementImport
            {
                HouseholdId = householdId,
                SourceFileName = file.FileName,
                FileSha256 = sha,
                InstitutionCode = portfolio.InstitutionCode,
                PeriodStart = portfolio.PeriodStart,
                PeriodEnd = portfolio.PeriodEnd,
                Status = ImportStatus.InReview,
                Method = ExtractionMethod.Deterministic,
                UnlockPattern = unlock.Pattern,
                RawExtractionJson = JsonSerializer.Serialize(portfolio),
            };
            _db.StatementImports.Add(eqImport);
            await _db.SaveChangesAsync(ct);

            return new IngestionResult(IngestionStatus.Staged, eqImport.Id, null,
                $"Extracted {portfolio.TradeCount} trades via {portfolio.BrokerName}.", portfolio);
        }

        var (extracted, method) = await ExtractAsync(detection, text, ct);

        // Categorize now (before staging) so the review screen's "Unmapped" bucket and the
        // category dropdowns reflect the same result that gets committed. Best
        // effort: a categorizer failure must never fail the import.
        extracted = await CategorizeAsync(extracted, householdId, ct);

        var import = new StatementImport
        {
            HouseholdId = householdId,
            SourceFileName = file.FileName,
            FileSha256 = sha,
            InstitutionCode = detection.InstitutionCode,
            PeriodStart = extracted.PeriodStart,
            PeriodEnd = extracted.PeriodEnd,
            Status = ImportStatus.InReview,
            Method = method,
            UnlockPattern = unlock.Pattern,
            RawExtractionJson = JsonSerializer.Serialize(extracted),
        };
        _db.StatementImports.Add(import);
        await _db.SaveChangesAsync(ct);

        return new IngestionResult(IngestionStatus.Staged, import.Id, extracted,
            $"Extracted {extracted.Transactions.Count} transactions via {method}.");
    }

    public async Task<SplitIngestionResult> IngestSplitAsync(
        IngestFile file,
        Guid householdId,
        string? explicitPassword = null,
        IReadOnlyList<string>? knownPasswords = null,
        CancellationToken ct = default)
    {
        // Splitting needs an extractor that implements IMultiAccountAiExtractor and is enabled.
        // This path also never uses the password generator: only typed and saved passwords are
        // tried.
        if (_aiExtractor is not IMultiAccountAiExtractor multi || !multi.IsEnabled)
        {
            return new SplitIngestionResult(IngestionStatus.Failed, null, Array.Empty<ExtractedStatement>(),
                "Multi-account AI split needs a Cloud or Local-server AI. Enable one in Settings → AI.");
        }

        var sha = Convert.ToHexStringLower(SHA256.HashData(file.Content));

        // Idempotency / stale-stage cleanup — same as single-account ingest.
        var existing = await _db.StatementImports.Where(s => s.HouseholdId == householdId && s.FileSha256 == sha).ToListAsync(ct);
        if (existing.Any(s => s.Status == ImportStatus.Committed))
        {
            return new SplitIngestionResult(IngestionStatus.AlreadyImported, null,
                Array.Empty<ExtractedStatement>(), "This statement was already imported and committed.");
        }
        if (existing.Count > 0)
        {
            _db.StatementImports.RemoveRange(existing);
            await _db.SaveChangesAsync(ct);
        }

        var detection = _detector.Detect(file);
        if (detection.DocumentKind != DocumentKind.Pdf)
        {
            // Split failures return without writing a Failed import row, unlike single-account
            // ingest.
            return new SplitIngestionResult(IngestionStatus.Failed, null, Array.Empty<ExtractedStatement>(),
                "Only PDF statements are supported in this version.");
        }

        var candidates = new List<PasswordCandidate>();
        if (!string.IsNullOrEmpty(explicitPassword))
            candidates.Add(new PasswordCandidate(explicitPassword, "user-entered"));
        if (knownPasswords is not null)
            candidates.AddRange(knownPasswords.Where(p => !string.IsNullOrEmpty(p))
                .Select(p => new PasswordCandidate(p, "saved-account-password")));

        var unlock = _unlockService.Unlock(file.Content, candidates);
        if (unlock.Outcome == UnlockOutcome.NeedsPassword)
        {
            return new SplitIngestionResult(IngestionStatus.NeedsPassword, null, Array.Empty<ExtractedStatement>(),
                "This PDF is password-protected.");
        }
        if (!unlock.Succeeded)
        {
            return new SplitIngestionResult(IngestionStatus.Failed, null, Array.Empty<ExtractedStatement>(),
                "Could not read the PDF — it may be corrupt.");
        }

        PdfTextModel text;
        try { text = _textExtractor.Extract(unlock.Content, unlock.Password); }
        catch (Exception ex)
        {
            return new SplitIngestionResult(IngestionStatus.Failed, null, Array.Empty<ExtractedStatement>(),
                $"Failed to read PDF text: {ex.Message}");
        }
        detection = _detector.RefineWithText(detection, text.FullText);

        IReadOnlyList<ExtractedStatement> statements;
        try
        {
            var aiStatements = await multi.ExtractAccountsAsync(text.FullText, detection, ct);
            // Null entries from the model are dropped before counting.
            statements = aiStatements.Where(s => s is not null).ToList();
        }
        catch (Exception ex)
        {
            return new SplitIngestionResult(IngestionStatus.Failed, null, Array.Empty<ExtractedStatement>(),
                $"AI split failed: {ex.Message}");
        }

        if (statements.Count == 0)
        {
            return new SplitIngestionResult(IngestionStatus.Failed, null, Array.Empty<ExtractedStatement>(),
                "The AI didn't find multiple accounts in this file.");
        }

        // Categorize each split's transactions in parallel rather than one account after
        // another.
        statements = await Task.WhenAll(statements
            .Select(st => CategorizeAsync(st, householdId, ct)));

        // Split imports record no period, and RawExtractionJson holds a list of statements rather
        // than a single one.
        var import = new StatementImport
        {
            HouseholdId = householdId,
            SourceFileName = file.FileName,
            FileSha256 = sha,
            InstitutionCode = detection.InstitutionCode,
            Status = ImportStatus.InReview,
            Method = ExtractionMethod.Ai,
            UnlockPattern = unlock.Pattern,
            RawExtractionJson = JsonSerializer.Serialize(statements),
        };
        _db.StatementImports.Add(import);
        await _db.SaveChangesAsync(ct);

        return new SplitIngestionResult(
            IngestionStatus.Staged,
            import.Id,
            statements,
            $"Split into {statements.Count} accounts via AI.");
    }

    /// <summary>
    /// Categorizes an extraction's transactions, returning it unchanged if there are none or if
    /// the categorizer fails for any reason — categorization is an enhancement, never a reason to
    /// fail an otherwise good import.
    /// </summary>
    private async Task<ExtractedStatement> CategorizeAsync(
        ExtractedStatement extracted, Guid householdId, CancellationToken ct)
    {
        // With no rows there is nothing to suggest, so the categorizer is not called.
        if (extracted.Transactions.Count == 0) return extracted;
        try
        {
            var suggestions = await _categorizer.SuggestAsync(
                householdId, extracted.Transactions.Select(t => t.Description).ToList(), ct);
            if (suggestions.Count == 0) return extracted;
            // Suggestions are matched on the exact description string. Rows with the same
            // description get the same suggestion; rows with no entry keep whatever category they
            // had.
            return extracted with
            {
                Transactions = extracted.Transactions.Select(t =>
                    suggestions.TryGetValue(t.Description, out var s)
                        ? t with { CategoryId = s.CategoryId, CategorySource = s.Source }
                        : t).ToList(),
            };
        }
        catch
        {
            return extracted;
        }
    }

    private async Task<(ExtractedStatement Statement, ExtractionMethod Method)> ExtractAsync(
        DetectionResult detection, PdfTextModel text, CancellationToken ct)
    {
        var parser = _parsers.FirstOrDefault(p => p.CanParse(detection, text));
        // BestEffortParse runs only when no parser claims the statement, and it may return null.
        var parsed = parser?.Parse(detection, text) ?? BestEffortParse(detection, text);

        // The deterministic parser is the default and runs first. Keep its answer when AI is
        // off, or when it has transactions and detection is confident. When detection is
        // uncertain or nothing was extracted, defer to the model if it is enabled.
        if (parsed is not null
            && ((parsed.Transactions.Count > 0
                 && detection.Confidence >= _aiOptions.ParserConfidenceThreshold)
                || !_aiExtractor.IsEnabled))
        {
            return (parsed, ExtractionMethod.Deterministic);
        }

        if (_aiExtractor.IsEnabled)
        {
            try
            {
                // AI output is always passed through balance reconciliation before being returned.
                var aiResult = BalanceReconciler.Reconcile(
                    await _aiExtractor.ExtractAsync(text.FullText, detection, ct));
                return (aiResult, ExtractionMethod.Ai);
            }
            catch
            {
                // If AI throws, the parser result is used even when it is empty or low-confidence.
                // If there is none, control falls through to the manual placeholder.
                if (parsed is not null) return (parsed, ExtractionMethod.Deterministic);
            }
        }
        else if (parsed is not null)
        {
            return (parsed, ExtractionMethod.Deterministic);
        }

        // The placeholder has no transactions but is still staged, so the review screen can take
        // manual entry. Its Source says whether AI or the parsers gave up.
        return (new ExtractedStatement
        {
            InstitutionCode = detection.InstitutionCode,
            Source = _aiExtractor.IsEnabled ? "Manual entry (AI couldn't read it)" : "Manual entry (no parser matched)",
            Warnings = ["Couldn't recognize this statement's layout automatically; " +
                        "enter or correct transactions below."],
        }, ExtractionMethod.Manual);
    }

    /// <summary>
    /// Used when no parser claims the statement: tries every deterministic parser and picks the
    /// one that extracted the most transactions, breaking ties on a balance that ties out.
    /// </summary>
    private ExtractedStatement? BestEffortParse(DetectionResult detection, PdfTextModel text)
    {
        ExtractedStatement? best = null;
        foreach (var candidate in _parsers)
        {
            ExtractedStatement parsed;
            // A parser that throws is skipped. Zero-row results are never chosen, so null means no
            // parser produced anything.
            try { parsed = candidate.Parse(detection, text); }
            catch { continue; }
            if (parsed.Transactions.Count == 0) continue;
            // Example: two parsers both yield 10 rows; the one whose balance reconciles replaces
            // the other. If both reconcile, or neither does, the earlier one stays. A null
            // reconciliation counts as not reconciling.
            if (best is null
                || parsed.Transactions.Count > best.Transactions.Count
                || (parsed.Transactions.Count == best.Transactions.Count
                    && parsed.BalanceReconciles() == true && best.BalanceReconciles() != true))
            {
                best = parsed;
            }
        }
        return best;
    }

    private async Task<IngestionResult> FailAsync(
        IngestFile file, string sha, Guid householdId, DetectionResult detection, string message,
        CancellationToken ct)
    {
        // The Failed row keeps the hash, so the next upload of the same file deletes it and tries
        // again.
        var import = new StatementImport
        {
            HouseholdId = householdId,
            SourceFileName = file.FileName,
            FileSha256 = sha,
            InstitutionCode = detection.InstitutionCode,
            Status = ImportStatus.Failed,
            Method = default,
            Error = message,
        };
        _db.StatementImports.Add(import);
        await _db.SaveChangesAsync(ct);
        return new IngestionResult(IngestionStatus.Failed, import.Id, null, message);
    }
}
