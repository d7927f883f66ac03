using TeldaRex.Application.Ingestion;

namespace TeldaRex.App.Services;

/// <summary>
/// Carries a file picked for import from whichever page owns the button (Accounts,
/// Transactions) over to the Import page, which is where <see cref="StatementIngestionService"/>
/// reads it, detects which bank it is for, and shows the review queue.
/// </summary>
public sealed class ImportHandoff
{
    private IngestFile? _pending;

    public bool HasPending => _pending is not null;

    /// <summary>
    /// A later Set before Take replaces the earlier file.
    /// </summary>
    public void Set(IngestFile file)
    {
        _pending = file;
    }

    /// <summary>
    /// Take clears the slot, so a file is handed over once; a second Take returns null.
    /// </summary>
    public IngestFile? Take()
    {
        var p = _pending;
        _pending = null;
        return p;
    }
}
