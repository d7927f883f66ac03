using TeldaRex.Application.Ingestion.Equity;

namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>
/// A paused batch's one statement paired with its staged import id, a
/// display label and its decoded content — a bank or card extraction, or a
/// broker portfolio statement.
/// </summary>
public sealed record StagedBundleStatement(Guid ImportId, string Label, ExtractedStatement? Extracted, ExtractedPortfolioStatement? Portfolio);
