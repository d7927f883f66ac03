/*
 * Contract for a categorizer that takes merchant keys, category names and categorized examples and
 * returns a string-to-string map, behind an enabled flag.
 */
namespace TeldaRex.Application.Categorization;

public interface IAiCategorizer
{
    bool IsEnabled { get; }

    Task<IReadOnlyDictionary<string, string>> CategorizeAsync(IReadOnlyList<string> merchantKeys,
        IReadOnlyList<string> categoryNames, IReadOnlyList<CategorizedMerchant> examples,
        CancellationToken ct = default);
}
