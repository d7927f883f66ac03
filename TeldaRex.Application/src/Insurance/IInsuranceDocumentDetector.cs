namespace TeldaRex.Application.Insurance;

/// <summary>
/// "Is this an insurance document?" +
/// document-class tagging, consumed by the shared go-AI transition so a
/// mismatched routing lands in the existing quarantine rather than a
/// silent mess. False positive = assume policy schedule (cheap, user
/// confirms the type on the form); false negative = statement
/// quarantine (destructive). Conservative shape — a confident hit only.
/// </summary>
public interface IInsuranceDocumentDetector
{
    /// <summary>Confident words-only check over a full extracted text layer (never tables/numbers to something else — e.g. a statement's address line mentioning "insurance" on its own isn't the signal).</summary>
    bool LooksLikePolicy(string text);
}
