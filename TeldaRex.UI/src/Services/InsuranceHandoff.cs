namespace TeldaRex.App.Services;

/// <summary>
/// Carries a picked insurance PDS/TMD from Expenses to Insurance.
/// </summary>
public sealed class InsuranceHandoff
{
    private (byte[] Content, string FileName, string? Password)? _pending;

    public void Set(byte[] content, string fileName, string? password)
        => _pending = (content, fileName, password);

    /// <summary>
    /// Take clears the slot, so the document and its password reach one reader only; a second call
    /// returns null.
    /// </summary>
    public (byte[] Content, string FileName, string? Password)? Take()
    {
        var p = _pending;
        _pending = null;
        return p;
    }
}
