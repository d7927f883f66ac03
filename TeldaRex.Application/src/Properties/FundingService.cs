namespace TeldaRex.Application.Properties;

using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

/// <summary>
/// Records where the money for a property's demands and cost lines came from, and keeps demands, cost lines and
/// milestones in step with what has funded them.
///
/// <para>A withdrawal is written as an outflow from the bank account the money left. A sale is written as a sell
/// trade, a transfer of its proceeds from the broker to the account they landed in, and an outflow from that
/// account. A project loan payment names the disbursement it came from. Every other source records the line
/// alone. Each line raises the property's acquisition cost and valuation.</para>
/// </summary>
public sealed class FundingService(ITeldaRexDbContext db, ITransactionService transactions, IEquityCommitService equity) : IFundingService
{
    private const decimal Tolerance = 0.005m;

    /// <summary>
    /// Removes a funding line and reverses its effect: the outflow, the transfer or the trade is deleted, the
    /// property's asset-transaction is deleted and the valuation trimmed, and the payment comes off the demand
    /// or cost line it settled — so the demand shows it again as outstanding.
    /// </summary>
    public async Task<bool> RemoveAsync(Guid householdId, Guid fundingLineId, CancellationToken ct = default)
    {
        var line = await db.FundingLines.FirstOrDefaultAsync(f => f.Id == fundingLineId && f.HouseholdId == householdId, ct);
        if (line is null) return false;

        var property = await db.Properties.Include(p => p.ManualAsset).FirstAsync(p => p.Id == line.PropertyId, ct);
        var parentDemand = line.DemandId is { } demandId
            ? await db.BuilderDemands.Include(d => d.Funding).FirstOrDefaultAsync(d => d.Id == demandId, ct)
            : null;
        var parentCost = line.CostLineId is { } costLineId
            ? await db.PropertyCostLines.Include(c => c.Funding).FirstOrDefaultAsync(c => c.Id == costLineId, ct)
            : null;

        // A funding line off a demand or cost line comes off that line's own funding link.
        parentDemand?.Funding.Remove(line);
        parentCost?.Funding.Remove(line);

        // The transfer or outflow that recorded the money — deleted so the account holds what it really holds.
        if (line.TransactionId is { } transactionId) await transactions.DeleteAsync(householdId, transactionId, ct);
        // A sale's proceeds transfer is deleted as well as its outflow, so the broker and bank
        // balances both return to how they were before the sale.
        if (line.ProceedsTransferGroupId is { } transferGroupId) await transactions.DeleteAsync(householdId, transferGroupId, ct);

        // A sale's trade — removed outright.
        var trades = await db.SecurityTransactions.Where(t => t.FundingLineId == line.Id).ToListAsync(ct);
        db.SecurityTransactions.RemoveRange(trades);

        // The valuation the linked manual-asset receipt raised.
        if (line.ManualAssetTransactionId is { } manualId)
            await RemoveFromAssetAsync(property, manualId, line.Amount, ct);

        db.FundingLines.Remove(line);
        // The parents' statuses are recomputed only after the line is gone and saved, so their
        // funding sums no longer include its amount.
        await db.SaveChangesAsync(ct);

        // Settle what this paid with the money one line fewer: its demand, and that demand's milestone.
        if (parentDemand is not null)
        {
            SettleDemand(parentDemand);
            await db.SaveChangesAsync(ct);
            // The milestone queries the stored demand statuses, which is why the demand's new
            // status is saved first.
            if (parentDemand.MilestoneId is { } milestoneId) await SettleMilestoneAsync(milestoneId, ct);
        }

        if (parentCost is not null)
        {
            // With no paid-on date, a cost line that is still fully funded after the removal keeps
            // its old paid date, and one that is not loses it.
            SettleCostLine(parentCost, null);
            await db.SaveChangesAsync(ct);
        }

        return true;
    }

    /// <inheritdoc />
    public async Task<Guid> PayAsync(Guid householdId, Guid propertyId, FundingInput input, CancellationToken ct = default)
    {
        if (input.Amount <= 0) throw new ArgumentOutOfRangeException(nameof(input), "Enter an amount greater than zero.");
        // Exactly one parent must be set. Both set or neither set is refused.
        if ((input.DemandId is null) == (input.CostLineId is null))
            throw new ArgumentException("A payment goes against exactly one demand or cost line.", nameof(input));

        var property = await db.Properties.Include(p => p.ManualAsset).FirstOrDefaultAsync(p => p.Id == propertyId && p.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("Property not found.");

        // What the payment settles, and what it cannot: a demand against its own total less what it was already
        // paid with, a cost line against what it costs.
        BuilderDemand? demand = null;
        PropertyCostLine? cost = null;
        string label;
        decimal outstanding;
        if (input.DemandId is { } demandId)
        {
            demand = await db.BuilderDemands.Include(d => d.Milestone).Include(d => d.Funding)
                .FirstOrDefaultAsync(d => d.Id == demandId && d.PropertyId == propertyId, ct)
                ?? throw new InvalidOperationException("Demand not found.");
            if (demand.Status == DemandStatus.Cancelled) throw new InvalidOperationException("That demand was cancelled.");
            // A demand with no milestone is labelled by its reference, or failing that by its
            // date, for example "demand 05 Mar 2025".
            label = demand.Milestone?.Name is { } milestoneName ? $"{milestoneName} demand" : $"demand {demand.Reference ?? demand.DemandDate.ToString("dd MMM yyyy")}";
            outstanding = demand.Total - demand.Funding.Sum(f => f.Amount);
        }
        else
        {
            cost = await db.PropertyCostLines.Include(c => c.Funding)
                .FirstOrDefaultAsync(c => c.Id == input.CostLineId && c.PropertyId == propertyId, ct)
                ?? throw new InvalidOperationException("Cost line not found.");
            if (cost.Status == CostLineStatus.Cancelled) throw new InvalidOperationException("That cost line was cancelled.");
            label = cost.Description;
            outstanding = cost.Amount - cost.Funding.Sum(f => f.Amount);
        }

        // The half-paisa tolerance lets a payment that clears a rounded balance go through: with
        // 1,000.004 outstanding, 1,000.00 or 1,000.009 passes, and 1,000.01 is refused.
        if (input.Amount > outstanding + Tolerance)
            throw new InvalidOperationException($"Only {outstanding:#,0.00} is outstanding on {label}.");

        // What this pays for, named after the property and the demand or cost line it settles.
        var line = new FundingLine
        {
            HouseholdId = householdId,
            PropertyId = propertyId,
            DemandId = input.DemandId,
            CostLineId = input.CostLineId,
            Date = input.Date,
            Amount = input.Amount,
            Source = input.Source,
            Notes = input.Notes,
            LoanEventId = input.LoanEventId,
        };
        var description = $"{property.Name} · {label}";

        switch (input.Source)
        {
            case FundingSource.BankAccount:
            {
                line.AccountId = input.AccountId ?? throw new InvalidOperationException("Choose the bank account the money left.");
                line.TransactionId = await transactions.AddAssetPaymentAsync(householdId, line.AccountId.Value, input.Date, input.Amount, description, null, ct);
                break;
            }
            case FundingSource.InvestmentSale:
            {
                var dto = input.Sale ?? throw new InvalidOperationException("Say which holding was sold.");
                // Only rupee sales can fund a payment here.
                if (!string.Equals(dto.Currency, "INR", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Only rupee holdings can fund a payment here; record a foreign sale and the transfer by hand.");

                // Proceeds are quantity times price less fees, rounded to paise with halves away
                // from zero: 10 units at 123.455 with 5.00 fees gives 1,229.55. Anything over the
                // payment is moved to the proceeds account but stays there.
                var proceeds = decimal.Round(dto.Quantity * dto.Price - dto.Fees, 2, MidpointRounding.AwayFromZero);
                if (proceeds < input.Amount)
                    throw new InvalidOperationException($"The sale brings in {proceeds:#,0.00}, less than the {input.Amount:#,0.00} being paid.");

                var tradeId = await equity.AddTradeAsync(
                    householdId, dto.BrokerAccountId, dto.Symbol, dto.Name, null, "INR", input.Date,
                    TradeType.Sell, dto.Quantity, dto.Price, dto.Fees, 1m, dto.Kind, ct);

                // The transfer that carries the sale's money from the broker to the account it is being
                // paid out of, kept as the line's own so removing the line removes the transfer with it.
                line.ProceedsTransferGroupId = await transactions.AddTransferAsync(
                    householdId, dto.BrokerAccountId, dto.ProceedsAccountId, input.Date, proceeds,
                    $"Sale of {dto.Symbol} for {property.Name}", ct);

                // The payment then leaves the account the proceeds landed in.
                line.AccountId = dto.ProceedsAccountId;
                line.TransactionId = await transactions.AddAssetPaymentAsync(householdId, dto.ProceedsAccountId, input.Date, input.Amount, description, null, ct);

                // The trade is linked after the fact, because the line's id is all removal has to
                // find a sale's trade by.
                var trade = await db.SecurityTransactions.FirstAsync(t => t.Id == tradeId, ct);
                // This reads line.Id before the line is added to the context, so the line id has
                // to be set when the entity is constructed. Otherwise the trade, and the asset
                // purchase below, would carry an empty id.
                trade.FundingLineId = line.Id;
                break;
            }
            case FundingSource.LoanDisbursement:
            {
                // A loan payment names the disbursement it was funded from.
                _ = input.LoanEventId ?? throw new InvalidOperationException("A loan payment needs its disbursement.");
                break;
            }
            case FundingSource.Other:
            default:
                break;
        }

        // The asset side is booked for every source, including loans and "other", so each payment
        // raises acquisition cost and valuation whatever paid it.
        line.ManualAssetTransactionId = AddToAsset(property, input.Date, input.Amount, description, line.Id);
        db.FundingLines.Add(line);
        if (demand is not null)
        {
            // Contains guards against the fixup from adding the line, which sets DemandId, having
            // already put it in the collection. That would count it twice in the status sum.
            if (!demand.Funding.Contains(line)) demand.Funding.Add(line);
            SettleDemand(demand);
        }

        if (cost is not null)
        {
            if (!cost.Funding.Contains(line)) cost.Funding.Add(line);
            SettleCostLine(cost, input.Date);
        }

        // One save commits the line, the asset purchase, the snapshot and the new status together.
        // The milestone reads demands from the database, so it has to run after this save.
        await db.SaveChangesAsync(ct);

        if (demand?.MilestoneId is { } milestoneId) await SettleMilestoneAsync(milestoneId, ct);
        return line.Id;
    }

    /// <summary>
    /// Records the asset side of a payment: a purchase transaction on the property's manual asset, the
    /// acquisition cost raised by the amount, and a new valuation snapshot raised by the amount.
    /// </summary>
    private Guid AddToAsset(Property property, DateOnly date, decimal amount, string note, Guid lineId)
    {
        var asset = property.ManualAsset;
        var purchase = new ManualAssetTransaction
        {
            HouseholdId = property.HouseholdId,
            ManualAssetId = asset.Id,
            Date = date,
            Flow = AssetFlow.Buy,
            Amount = amount,
            Note = note,
            FundingLineId = lineId,
        };
        db.ManualAssetTransactions.Add(purchase);
        asset.AcquisitionCost = (asset.AcquisitionCost ?? 0) + amount;

        // The newest snapshot, whether still unsaved or already stored, is what the payment is added on top of.
        var local = db.ValuationSnapshots.Local.Where(v => v.ManualAssetId == asset.Id)
            .OrderByDescending(v => v.AsOfDate).ThenByDescending(v => v.Id)
            .FirstOrDefault();
        // The database query cannot see snapshots added in this unit of work but not yet saved, so
        // the local set is checked as well.
        var stored = db.ValuationSnapshots.Where(v => v.ManualAssetId == asset.Id)
            .OrderByDescending(v => v.AsOfDate).ThenByDescending(v => v.Id).FirstOrDefault();
        // Whichever of the tracked-but-unsaved and stored newest snapshots is later wins, so two
        // payments booked before one save stack their amounts instead of both adding to the same
        // stored value. With no snapshot at all the base is zero, so a first payment of 50,000
        // writes a valuation of 50,000.
        decimal before = new[] { local, stored }.Where(v => v is not null).OrderByDescending(v => v!.AsOfDate).ThenByDescending(v => v!.Id).FirstOrDefault()?.Value ?? 0m;
        db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = property.HouseholdId,
            ManualAssetId = asset.Id,
            AsOfDate = date,
            Value = before + amount,
            Source = ValuationSource.Manual,
        });
        return purchase.Id;
    }

    /// <summary>Removes the transaction a funding line recorded and trims the valuation it added.</summary>
    private async Task RemoveFromAssetAsync(Property property, Guid manualAssetTransactionId, decimal amount, CancellationToken ct)
    {
        var asset = property.ManualAsset;
        var purchase = await db.ManualAssetTransactions.FirstOrDefaultAsync(t => t.Id == manualAssetTransactionId, ct);
        if (purchase is not null) db.ManualAssetTransactions.Remove(purchase);
        // Acquisition cost is floored at zero, so removing more than was ever recorded cannot
        // leave it negative.
        asset.AcquisitionCost = Math.Max(0, (asset.AcquisitionCost ?? 0) - amount);

        // The trim is written as a new snapshot dated like the newest one, not as an edit of it,
        // so history is kept. With no snapshot there is nothing to trim.
        var latest = await SnapshotOrder.NewestFirst(db.ValuationSnapshots.Where(v => v.ManualAssetId == asset.Id)).FirstOrDefaultAsync(ct);
        if (latest is not null)
        {
            db.ValuationSnapshots.Add(new ValuationSnapshot
            {
                HouseholdId = property.HouseholdId,
                ManualAssetId = asset.Id,
                AsOfDate = latest.AsOfDate,
                Value = Math.Max(0, latest.Value - amount),
                Source = ValuationSource.Manual,
            });
        }
    }

    /// <summary>
    /// Recomputes a demand's status from what has funded it: unpaid with no funding, paid once the funding
    /// reaches the total within half a paisa, otherwise partially paid.
    /// </summary>
    private static void SettleDemand(BuilderDemand demand)
    {
        // A cancelled demand keeps its status however much funding it holds.
        if (demand.Status == DemandStatus.Cancelled) return;
        var funded = demand.Funding.Sum(f => f.Amount);
        // Funded amounts are compared with the same half-paisa tolerance, so 999.996 against
        // 1,000.00 counts as paid. Zero or negative funding counts as unpaid.
        demand.Status = funded <= 0 ? DemandStatus.Open
            : funded + Tolerance >= demand.Total ? DemandStatus.Paid
            : DemandStatus.PartlyPaid;
    }

    /// <summary>
    /// Recomputes a cost line's status and paid date from what has funded it: a line reads paid once its
    /// funding reaches what it costs, otherwise open — and a line that is not paid has no paid date.
    /// </summary>
    private static void SettleCostLine(PropertyCostLine line, DateOnly? paidOn)
    {
        if (line.Status == CostLineStatus.Cancelled) return;
        var funded = line.Funding.Sum(f => f.Amount) + Tolerance >= line.Amount;
        line.Status = funded ? CostLineStatus.Paid : CostLineStatus.Due;
        // The first paid date is kept once set. Falling back below the cost clears it.
        line.PaidDate = funded ? line.PaidDate ?? paidOn : null;
    }

    private async Task SettleMilestoneAsync(Guid milestoneId, CancellationToken ct)
    {
        var milestone = await db.PlanMilestones.FirstOrDefaultAsync(m => m.Id == milestoneId, ct);
        if (milestone is null) return;
        var demands = await db.BuilderDemands.Where(d => d.MilestoneId == milestoneId && d.Status != DemandStatus.Cancelled).ToListAsync(ct);
        // Cancelled demands are left out, so a milestone with only cancelled demands goes back to
        // Expected. It is Demanded only when no live demand has any funding.
        milestone.Status = demands.Count == 0 ? MilestoneStatus.Expected
            : demands.All(d => d.Status == DemandStatus.Paid) ? MilestoneStatus.Paid
            : demands.Any(d => d.Status is DemandStatus.Paid or DemandStatus.PartlyPaid) ? MilestoneStatus.PartlyPaid
            : MilestoneStatus.Demanded;
        await db.SaveChangesAsync(ct);
    }
}
