/*
 * Immutable open lot with its remaining quantity and per-unit cost.
 */
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Services;

public sealed record Lot(
    DateOnly AcquiredDate,
    decimal Quantity,
    decimal UnitCost,
    string Id = "",
    LotTerm Term = LotTerm.Unknown);
