/*
 * Tracks manually entered assets for a household: it lists each asset with its newest valuation,
 * creates assets with a first snapshot, appends revaluations, and records buy/sell transactions. A
 * transaction updates the acquisition cost and appends a derived snapshot. Both ListAsync and
 * AddTransactionAsync use SnapshotOrder.NewestFirst to choose the latest snapshot. Each write
 * method stages its entities on the context and calls SaveChangesAsync once at the end.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assets;

/// <summary>Manual-asset operations at the use-case level.</summary>
public sealed class ManualAssetService : IManualAssetService
{
    private readonly ITeldaRexDbContext _db;

    public ManualAssetService(ITeldaRexDbContext db)
    {
        _db = db;
    }

    /// <summary>Lists assets with each one's latest recorded valuation.</summary>
    public async Task<IReadOnlyList<ManualAssetView>> ListAsync(Guid householdId, CancellationToken ct = default)
    {
        // Only id, name and class are projected, so the full asset entities are not loaded.
        var assets = await _db.ManualAssets
            .Where(a => a.HouseholdId == householdId)
            .Select(a => new { a.Id, a.Name, a.AssetClass })
            .ToListAsync(ct);

        var ids = assets.Select(a => a.Id).ToList();
        // All snapshots for the listed assets are fetched in one query and grouped in memory,
        // instead of querying once per asset.
        var snapshots = await _db.ValuationSnapshots
            .Where(v => v.ManualAssetId != null && ids.Contains(v.ManualAssetId!.Value))
            .ToListAsync(ct);

        return assets.Select(a =>
        {
            // An asset with no snapshot gets value 0 and a null date, so it sorts among the
            // zero-valued assets.
            var latest = SnapshotOrder.NewestFirst(snapshots.Where(v => v.ManualAssetId == a.Id)).FirstOrDefault();
            return new ManualAssetView(a.Id, a.Name, a.AssetClass, latest?.Value ?? 0m, latest?.AsOfDate);
        }).OrderByDescending(v => v.LatestValue).ToList();
    }

    /// <summary>Records a new asset plus its first valuation snapshot, and returns the asset id.</summary>
    public async Task<Guid> CreateAsync(Guid householdId, string name, AssetClass assetClass, decimal value,
        DateOnly asOf, CancellationToken ct = default)
    {
        var asset = new ManualAsset { HouseholdId = householdId, Name = name, AssetClass = assetClass };
        _db.ManualAssets.Add(asset);
        _db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = householdId,
            ManualAssetId = asset.Id,
            AsOfDate = asOf,
            Value = value,
            Source = ValuationSource.Manual,
        });

        await _db.SaveChangesAsync(ct);
        return asset.Id;
    }

    /// <summary>Records a revaluation of an existing asset as a new valuation snapshot.</summary>
    public async Task AddValuationAsync(Guid assetId, decimal value, DateOnly asOf, CancellationToken ct = default)
    {
        // The household id is taken from the stored asset, so the new snapshot always belongs to
        // the asset's household.
        var asset = await _db.ManualAssets.FirstOrDefaultAsync(a => a.Id == assetId, ct)
                    ?? throw new InvalidOperationException($"Manual asset {assetId} not found.");

        _db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = asset.HouseholdId,
            ManualAssetId = assetId,
            AsOfDate = asOf,
            Value = value,
            Source = ValuationSource.Manual,
        });

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Records a purchase or sale. Valuation moves with flow × amount, and acquisition cost moves
    /// the same way; neither goes below zero.
    /// </summary>
    public async Task AddTransactionAsync(Guid assetId, DateOnly date, AssetFlow flow, decimal amount, string? note,
        CancellationToken ct = default)
    {
        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "Amount must be positive.");
        }

        var asset = await _db.ManualAssets.FirstOrDefaultAsync(a => a.Id == assetId, ct)
                    ?? throw new InvalidOperationException($"Manual asset {assetId} not found.");

        _db.ManualAssetTransactions.Add(new ManualAssetTransaction
        {
            HouseholdId = asset.HouseholdId,
            ManualAssetId = assetId,
            Date = date,
            Flow = flow,
            Amount = amount,
            Note = note,
        });

        // The base value falls back from the newest snapshot value, to the acquisition cost before
        // this transaction, to 0.
        var latestValue = await SnapshotOrder.NewestFirst(_db.ValuationSnapshots.Where(v => v.ManualAssetId == assetId))
            .Select(v => (decimal?)v.Value)
            .FirstOrDefaultAsync(ct) ?? asset.AcquisitionCost ?? 0m;

        // Buys add and sells subtract. For example, a cost of 500 with a sale of 800 gives -300,
        // which is clamped to 0.
        var delta = flow == AssetFlow.Buy ? amount : -amount;
        asset.AcquisitionCost = Math.Max(0m, (asset.AcquisitionCost ?? 0m) + delta);

        // The snapshot is dated at the transaction date. With a latest value of 1000 and a sale of
        // 800, it records 200.
        _db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = asset.HouseholdId,
            ManualAssetId = assetId,
            AsOfDate = date,
            Value = Math.Max(0m, latestValue + delta),
            Source = ValuationSource.Manual,
        });

        // One save persists the transaction, the cost change and the new snapshot together.
        await _db.SaveChangesAsync(ct);
    }
}
