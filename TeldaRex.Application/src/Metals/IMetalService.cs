using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Metals;

/// <summary>
/// Metal holdings and trades. Rate reads here only use the cache; only RefreshValuationsAsync may
/// fetch.
/// </summary>
public interface IMetalService
{
    /// <summary>Reads the cached ledgers (24 h / 7 d) — never hits the network.</summary>
    Task<MetalRates> GetRatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Values come from the cached rates, so they can lag behind the network.
    /// </summary>
    Task<IReadOnlyList<MetalHoldingView>> GetHoldingsAsync(Guid householdId, CancellationToken ct = default);

    /// <summary>One household's metal trades — holding accounts only when <paramref name="accountId"/> is null.</summary>
    Task<IReadOnlyList<MetalTradeView>> GetTradesAsync(Guid householdId, Guid? accountId = null, int take = 500, CancellationToken ct = default);

    /// <param name="amountInr">The INR value of the trade (price incl. premium) — drives the bank debit; the grams drive the holding.</param>
    Task<Guid> RecordAsync(Guid householdId, Guid accountId, DateOnly date, TradeType type, decimal amountInr, decimal grams, string? note = null, CancellationToken ct = default, string? purity = null);

    /// <summary>One trade's stored values — what the transaction editor's metal mode needs to pre-fill.</summary>
    Task<MetalTradeView?> GetTradeAsync(Guid householdId, Guid tradeId, CancellationToken ct = default);

    /// <summary>
    /// Edit a metal trade: rewrites the trade's own
    /// fields and its coupled ledger side (the buy/sell movement and, for Buy/Sell, its funding
    /// bank transaction) to match.
    /// </summary>
    Task UpdateAsync(Guid householdId, Guid tradeId, DateOnly date, TradeType type, decimal amountInr, decimal grams, string? note, string? purity, CancellationToken ct = default);

    /// <summary>
    /// Removes the trade together with its coupled ledger side, mirroring what UpdateAsync
    /// rewrites.
    /// </summary>
    Task DeleteAsync(Guid householdId, Guid tradeId, CancellationToken ct = default);

    /// <summary>The previous trade's purity — the record form's default.</summary>
    Task<MetalPurity> LastPurityAsync(Guid householdId, Guid accountId, CancellationToken ct = default);

    /// <summary>Re-prices every ManualAsset that is this household's metal valuation dependent and was valued before the latest successful rate fetch. Returns true when a new rate was persisted this call, false on a no-op (cache still fresh) or a failed fetch.</summary>
    Task<bool> RefreshValuationsAsync(Guid householdId, CancellationToken ct = default);
}
