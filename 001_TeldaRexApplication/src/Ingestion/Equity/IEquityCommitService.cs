using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion.Equity;

/// <summary>
/// Writes a reviewed portfolio statement into an investment account —
/// ADR-023 P4. Phase 17-A's Account–Holding fold: the <c>InvestmentAccount</c>
/// root is gone; its credentials live on the account and everything keys off
/// the account id. Journal writes stay out of scope in vet reads
/// (<c>docs/features/single-holding-view-track-a-vet.md</c> §P3-4).
/// </summary>
public interface IEquityCommitService
{
    /// <summary>
    /// Everything keys off the account id. Pass importId when the statement came through a staged
    /// import, and leave it null for a direct commit.
    /// </summary>
    Task<EquityCommitReport> CommitAsync(
        Guid householdId,
        Guid accountId,
        ExtractedPortfolioStatement statement,
        CancellationToken ct = default,
        Guid? importId = null);

    /// <summary>Manual add (architecture.md §8.2 path b) — staged as pending when
    /// neither quantity nor price came from the PDF (FR-EQ-4).</summary>
    Task<Guid> AddTradeAsync(
        Guid householdId,
        Guid accountId,
        string symbol,
        string name,
        string? isin,
        string currency,
        DateOnly tradeDate,
        TradeType type,
        decimal quantity,
        decimal price,
        decimal fees,
        decimal? fxRateToInr,
        SecurityKind kind = SecurityKind.Equity,
        CancellationToken ct = default,
        string? closesLotId = null,
        LotRelief relief = LotRelief.Fifo,
        string? note = null);
}
