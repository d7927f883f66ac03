using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion.Equity;

/// <summary>One broker statement row — a trade, dividend, or charge.</summary>
public sealed class ExtractedTrade
{
    public DateOnly TradeDate { get; set; }
    public TradeType Type { get; set; }
    public EquityRowKind Kind { get; set; }
    public string? Symbol { get; set; }
    public string? Isin { get; set; }
    public string? SecurityName { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal Fees { get; set; }
    public decimal Taxes { get; set; }
    /// <summary>Signed cash effect from the statement; nullable if unknown.</summary>
    public decimal? NetAmount { get; set; }
    /// <summary>
    /// Defaults to INR when the statement names no currency for the row.
    /// </summary>
    public string Currency { get; set; } = "INR";
    public string? Notes { get; set; }

    // ── Tax-lot evidence (optional) ──

    /// <summary>The broker's own lot reference.</summary>
    public string? LotId { get; set; }
    /// <summary>When the matched lot was acquired.</summary>
    public DateOnly? AcquiredDate { get; set; }
    /// <summary>Short/long as the broker classified the disposal.</summary>
    public LotTerm? Term { get; set; }
    /// <summary>Acquisition cost per share.</summary>
    public decimal? CostBasisPerShare { get; set; }
    /// <summary>The lot this row closes out.</summary>
    public string? ClosesLotId { get; set; }
}

public sealed class ExtractedPortfolioStatement
{
    public required string BrokerName { get; set; }
    public string? InstitutionCode { get; set; }
    public string? AccountNumber { get; set; }
    public string? AccountHolder { get; set; }
    /// <summary>Account value as of <see cref="ValuationDate"/>.</summary>
    public decimal? AccountValue { get; set; }
    public DateOnly? ValuationDate { get; set; }
    public DateOnly? PeriodStart { get; set; }
    public DateOnly? PeriodEnd { get; set; }
    /// <summary>
    /// Defaults to INR, matching the per-row default on ExtractedTrade.
    /// </summary>
    public string StatementCurrency { get; set; } = "INR";
    public AccountType SuggestedAccountType { get; set; } = AccountType.Equity;
    public string Source { get; set; } = "";
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate or append without a null check.
    /// </summary>
    public List<ExtractedTrade> Trades { get; set; } = [];
    public List<string> Warnings { get; set; } = [];

    /// <summary>
    /// Counts only rows whose Kind is Trade, so dividends and charges in Trades are excluded from
    /// this figure.
    /// </summary>
    public int TradeCount => Trades.Count(t => t.Kind is EquityRowKind.Trade);
}
