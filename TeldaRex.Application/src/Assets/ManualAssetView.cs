using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assets;

/// <summary>A manual asset plus its latest recorded value — for the Settings page and the paste/screenshot match picker.</summary>
public sealed record ManualAssetView(Guid Id, string Name, AssetClass AssetClass, decimal LatestValue, DateOnly? AsOf);
