using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion.Equity;

/// <summary>
/// Writes a reviewed portfolio statement into an investment account.
/// Its credentials live on the account itself and everything keys off
/// the account id. Journal writes stay out of scope in vet reads.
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

    /// <summary>Manual add — staged as pending when
    /// neither quantity nor price came from the PDF.</summary>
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
