namespace TeldaRex.Application.Ingestion.Plans;

using TeldaRex.Domain.Enums;

/// <summary>
/// Guesses a charge's kind from its wording. Both kinds of import — a pasted quotation and one
/// already stored — must classify the same way, so this lives in one place rather than twice.
/// </summary>
public static class CostLineKinds
{
    public static CostLineKind Guess(string name)
    {
        // Invariant lowercasing keeps the match independent of case and of the current culture, so
        // both import paths agree.
        var n = name.ToLowerInvariant();
        if (n.Contains("stamp")) return CostLineKind.StampDuty;
        if (n.Contains("registration")) return CostLineKind.RegistrationFee;
        if (n.Contains("legal") || n.Contains("documentation")) return CostLineKind.Legal;
        // Any name containing "deposit" lands here and so stays off cost basis. Checks run top to
        // bottom and the first match wins, so "Stamp duty deposit" is StampDuty.
        if (n.Contains("maintenance") || n.Contains("corpus") || n.Contains("deposit")) return CostLineKind.MaintenanceDeposit;
        if (n.Contains("car park") || n.Contains("parking")) return CostLineKind.Parking;
        if (n.Contains("club")) return CostLineKind.ClubMembership;
        // "plc" is a bare substring test and also matches longer words that contain it.
        if (n.Contains("floor rise") || n.Contains("preferential") || n.Contains("plc")) return CostLineKind.Plc;
        if (n.Contains("brokerage")) return CostLineKind.Brokerage;
        return CostLineKind.Other;
    }

    /// <summary>
    /// A refundable maintenance deposit is held, not owed — counting it in the price per square foot
    /// would distort the valuation, so it stays off the basis.
    /// </summary>
    public static bool CountsTowardCostBasis(CostLineKind kind, string name) =>
        kind != CostLineKind.MaintenanceDeposit &&
        !name.Contains("refundable", StringComparison.OrdinalIgnoreCase);
}
