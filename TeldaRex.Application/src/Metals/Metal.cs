namespace TeldaRex.Application.Metals;

/// <summary>Which precious metal a cached ledger is for.</summary>
public enum Metal { Gold, Silver }
