using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>Chip-mock choice: "Use existing" or "New account", plus the name/type used if creating.</summary>
public sealed class AccountTargetChoice
{
    public bool CreateNew { get; set; } = false;
    /// <summary>
    /// UseNew leaves this untouched, so switching back still has the prior pick.
    /// </summary>
    public string ExistingId { get; set; } = "";
    /// <summary>
    /// Reset to false by UseNew; only UseExisting can set it.
    /// </summary>
    public bool AutoMatched { get; set; }
    public string NewName { get; set; } = "";
    public AccountType NewType { get; set; } = AccountType.Equity;
    public AssetClass NewAssetClass { get; set; } = AssetClass.EquityIndia;

    /// <summary>
    /// Null whenever the create-new path is chosen or ExistingId does not parse as a Guid, so a
    /// stale or blank id never reaches the import.
    /// </summary>
    public Guid? ExistingAccountId =>
        CreateNew || !Guid.TryParse(ExistingId, out var id) ? null : id;

    /// <summary>Ready to import into: an existing account picked, or a new one with a name.</summary>
    public bool IsComplete => CreateNew ? !string.IsNullOrWhiteSpace(NewName) : ExistingAccountId is not null;

    /// <summary>Pick an existing account; clears any create-new state and notes whether it was auto-matched.</summary>
    public void UseExisting(Guid id, bool autoMatched) { CreateNew = false; ExistingId = id.ToString(); AutoMatched = autoMatched; }

    /// <summary>Switch to the create-new path.</summary>
    public void UseNew() { CreateNew = true; AutoMatched = false; }
}
