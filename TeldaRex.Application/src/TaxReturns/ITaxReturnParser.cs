
namespace TeldaRex.Application.TaxReturns;

/// <summary>Reads one tax return file into a typed result.</summary>
public interface ITaxReturnParser
{
    /// <summary>
    /// Lets a caller probe several parsers on the same bytes before choosing one to call Parse on.
    /// </summary>
    bool CanParse(byte[] content);
    /// <summary>
    /// The file name is passed alongside the bytes so the result can record where it came from.
    /// </summary>
    ParsedTaxReturn Parse(byte[] content, string fileName);
}
