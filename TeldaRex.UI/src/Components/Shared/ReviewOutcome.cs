namespace TeldaRex.App.Components.Shared;

/// <summary>What the account chips need from a review outcome — just the account id and the row counts.</summary>
public sealed record ReviewOutcome(
    Guid AccountId, int Inserted, int DuplicatesSkipped, int SecuritiesCreated = 0, int BeforeCutoff = 0);
