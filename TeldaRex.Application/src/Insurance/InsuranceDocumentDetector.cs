namespace TeldaRex.Application.Insurance;

/// <summary>
/// Cheap, deterministic gate that runs before any AI is invoked or any password is
/// requested. Counts markers specific to an insurance policy. <c>statement</c> alone
/// is excluded — "Life insurance premium" is a document type in bank and credit-card
/// statements — while <c>policyholder</c>/<c>nominee</c>, which a premium invoice also
/// uses, only count together with enough structural markers to overcome that.
/// </summary>
public sealed class InsuranceDocumentDetector : IInsuranceDocumentDetector
{
    private static readonly string[] PolicyMarkers =
    [
        "policy schedule", "sum assured", "sum insured", "irdai", "uin",
        "policyholder", "policy holder", "life assured",
        "nominee", "date of commencement", "maturity date",
        "insured declared value", "idv", "no claim bonus",
        "policy period", "premium payment", "premium paying term", "policy term",
        "proposer", "insured person", "risk commencement"
    ];

    // Words that mark a bank or card statement. A statement also lists a payment
    // against "Life insurance premium", so the premium/policyholder marker alone is
    // not enough — any of these excludes the document outright.
    private static readonly string[] StatementMarkers =
    [
        "statement of account", "opening balance", "closing balance", "transaction details",
        "withdrawal amount", "deposit amount", "statement period", "account statement",
        "credit card statement", "minimum amount due"
    ];

    /// <summary>Enough structural markers to be confident this is a policy, not a letter to one.</summary>
    public const int RequiredMarkers = 3;

    public bool LooksLikePolicy(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Lowered without culture so it matches the lowercase marker lists. Matching is by plain
        // substring, so a marker inside a longer word also counts.
        var lower = text.ToLowerInvariant();
        // Checked before counting, so one statement marker rejects the text however many policy
        // markers it also holds.
        if (StatementMarkers.Any(lower.Contains)) return false;

        // Counts each distinct marker once, however often it repeats. Five mentions of "sum
        // assured" count as 1, and "policyholder" plus "nominee" make 2, which still needs a third
        // marker.
        var found = PolicyMarkers.Count(lower.Contains);
        return found >= RequiredMarkers;
    }
}
