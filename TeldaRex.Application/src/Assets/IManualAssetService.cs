using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assets;

/// <summary>
/// Things the app cannot read off a feed — property, gold, a post office plan. Each one is a row:
/// what it is, what it is worth, and when that was true.
/// </summary>
public interface IManualAssetService
{
    /// <summary>
    /// Each asset's value is whatever its valuation history says, and that history is never edited
    /// in place.
    /// </summary>
    Task<IReadOnlyList<ManualAssetView>> ListAsync(Guid householdId, CancellationToken ct = default);

    Task<Guid> CreateAsync(Guid householdId, string name, AssetClass assetClass,
        decimal value, DateOnly asOf, CancellationToken ct = default);

    /// <summary>
    /// There is <b>no update</b> — a value changes by recording a new valuation, which keeps
    /// what was known at the time.
    /// </summary>
    Task AddValuationAsync(Guid assetId, decimal value, DateOnly asOf, CancellationToken ct = default);

    /// <summary>
    /// A <i>flow</i> is what happened to the position, a <i>valuation</i> is what it is
    /// worth. <paramref name="note"/> is the owner's own words.
    /// </summary>
    Task AddTransactionAsync(Guid assetId, DateOnly date, AssetFlow flow,
        decimal amount, string? note, CancellationToken ct = default);
}
