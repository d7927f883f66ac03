/*
 * The stages of a statement import; StatementImport starts each import at Detected.
 */
namespace TeldaRex.Domain.Enums;

public enum ImportStatus
{
    Detected = 0,
    Unlocked = 1,
    Extracted = 2,
    InReview = 3,
    Committed = 4,
    Failed = 5
}
