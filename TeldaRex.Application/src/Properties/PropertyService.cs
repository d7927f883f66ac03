using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Notifications;
using TeldaRex.Application.Transactions;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;
using TeldaRex.Domain.Properties;

namespace TeldaRex.Application.Properties;

/// <summary>Property & Land. A <c>Property</c> row carries a payment plan (a milestone template), builder demands
/// (the invoices), own cost lines and funding lines. The <b>cost breakdown is a read model</b>: builder payments,
/// own costs, ongoing home costs and other costs are kept apart, and a deferred cost line is left out of the
/// totals.</summary>
public sealed class PropertyService : IPropertyService
{
    private readonly ITeldaRexDbContext db;
    private readonly IFundingService funding;
    private readonly ITransactionService transactions;
    private readonly IReminderReplanSignal replan;

    /// <param name="transactions">Owns the bill's category seeding — the same write path the transaction screen takes.</param>
    /// <param name="replan">Told after a bill is added or removed — the machinery that turns a due date into a reminder cannot know.</param>
    public PropertyService(ITeldaRexDbContext db, IFundingService funding, ITransactionService transactions,
        IReminderReplanSignal replan)
    {
        this.db = db;
        this.funding = funding;
        this.transactions = transactions;
        this.replan = replan;
    }

    /// <summary>The spend category a property's bill books into — seeded once into the household's own tree and
    /// left alone afterwards, so it shows on the spend report and in the category pickers. The name is its
    /// identity: one the household renames on the Categories screen is found by nobody here, and the next bill
    /// seeds a second one.</summary>
    public const string BillCategoryName = "Property";

    public async Task<IReadOnlyList<PropertySummary>> ListAsync(Guid householdId, DateOnly today,
        CancellationToken ct = default)
    {
        // Properties are ordered by the status enum's value, then by name. Each property is
        // summarised with its own queries.
        List<Property> all = await db.Properties.Where(p => p.HouseholdId == householdId)
            .OrderBy(p => p.Status).ThenBy(p => p.Name).ToListAsync(ct);
        List<PropertySummary> list = new(all.Count);
        foreach (Property p in all)
        {
            list.Add(await SummariseAsync(p, today, ct));
        }

        return list;
    }

    public async Task<PropertyDetail?> GetAsync(Guid householdId, Guid id, DateOnly today,
        CancellationToken ct = default)
    {
        Property? p = await db.Properties.FirstOrDefaultAsync(x => x.Id == id && x.HouseholdId == householdId, ct);
        if (p is null)
        {
            return null;
        }

        PaymentPlan? plan = await db.PaymentPlans.Include(x => x.Milestones)
            .FirstOrDefaultAsync(x => x.PropertyId == id, ct);
        List<BuilderDemand> demands = await db.BuilderDemands.Include(x => x.Milestone).Include(x => x.Funding)
            .Where(d => d.PropertyId == id).OrderBy(d => d.DueDate).ToListAsync(ct);
        List<PropertyCostLine> costs = await db.PropertyCostLines.Include(x => x.Funding)
            .Where(c => c.PropertyId == id).OrderBy(c => c.DueDate == null).ThenBy(c => c.DueDate).ToListAsync(ct);
        List<FundingLine> pays = await db.FundingLines.Include(f => f.Account)
            .Where(f => f.PropertyId == id).OrderByDescending(f => f.Date).ToListAsync(ct);
        var loanNames = await db.Loans.Where(l => l.PropertyId == id)
            .Select(l => new { l.Id, l.Name }).ToListAsync(ct);
        var loanEvents = await db.LoanEvents.Where(e => e.Loan.PropertyId == id)
            .Select(e => new { e.Id, e.LoanId }).ToListAsync(ct);
        List<ValuationPoint> valuations = await db.ValuationSnapshots
            .Where(v => v.ManualAssetId == p.ManualAssetId).OrderBy(v => v.AsOfDate).ThenBy(v => v.Id)
            .Select(v => new ValuationPoint(v.AsOfDate, v.Value, v.Source)).ToListAsync(ct);
        var members = await db.Members.Where(m => m.HouseholdId == householdId)
            .Select(m => new { m.Id, m.DisplayName }).ToListAsync(ct);

        PaymentPlanView? planView = plan is null ? null : PlanView(plan, p.AgreementValue, demands);
        List<DemandView> demandViews = demands.Select(DemandView).ToList();
        List<CostLineView> costViews = costs.Select(CostLineView).ToList();
        List<FundingView> paymentViews = pays.Select(f =>
        {
            Guid did = f.DemandId ?? Guid.Empty;
            // The label falls back to "Cost" or "Demand" when the linked row is not among those
            // loaded.
            string target = f.DemandId is null
                ? costViews.FirstOrDefault(x => x.Id == f.CostLineId)?.Description ?? "Cost"
                : demandViews.FirstOrDefault(x => x.Id == did)?.MilestoneName ?? "Demand";
            return new FundingView(f.Id, f.Date, f.Amount, f.Source, f.DemandId, f.CostLineId, target,
                f.Account?.Name, f.LoanEventId, f.Notes);
        }).ToList();

        CostBreakdown breakdown = Breakdown(p, planView, demandViews, costViews);
        // Loan funding whose event is not found is grouped under Guid.Empty and labelled "Loan".
        List<LoanFunding> loanFunding = pays.Where(f => f.Source == FundingSource.LoanDisbursement)
            .GroupBy(f => loanEvents.FirstOrDefault(e => e.Id == f.LoanEventId)?.LoanId ?? Guid.Empty)
            .Select(g => new LoanFunding(g.Key, loanNames.FirstOrDefault(l => l.Id == g.Key)?.Name ?? "Loan",
                g.Sum(f => f.Amount)))
            .ToList();
        FundingSplit split = new(
            pays.Where(f => f.Source == FundingSource.BankAccount).Sum(f => f.Amount),
            pays.Where(f => f.Source == FundingSource.InvestmentSale).Sum(f => f.Amount),
            pays.Where(f => f.Source == FundingSource.LoanDisbursement).Sum(f => f.Amount),
            pays.Where(f => f.Source == FundingSource.Other).Sum(f => f.Amount),
            loanFunding);

        IReadOnlyList<PropertyLoanCard> loanCards = await LoanCardsAsync(id, ct);
        IReadOnlyList<TimelineEvent> timeline = Timeline(p, demandViews, paymentViews, loanCards);

        List<(Guid MemberId, string Member, decimal Percent)> shares = Shares(p.OwnershipSharesJson)
            .Select(s => (s.MemberId,
                members.FirstOrDefault(m => m.Id == s.MemberId)?.DisplayName ?? "Member",
                s.Percent)).ToList();

        decimal cumulative = 0;
        decimal loanCumulative = 0;
        List<FundingPoint> progress = new();
        // Grouping is done per date, so each point holds the running totals up to and including
        // that day. Loan money and all other sources are kept in separate running sums.
        foreach (IGrouping<DateOnly, FundingLine> g in pays.OrderBy(f => f.Date).GroupBy(f => f.Date))
        {
            loanCumulative += g.Where(f => f.Source == FundingSource.LoanDisbursement).Sum(f => f.Amount);
            cumulative += g.Where(f => f.Source != FundingSource.LoanDisbursement).Sum(f => f.Amount);
            progress.Add(new FundingPoint(g.Key, cumulative, loanCumulative));
        }

        // Settled needs every condition at once: no actual possession date recorded, a plan with
        // at least one milestone, every milestone Paid, and each loan either Closed, Foreclosed or
        // fully drawn (Disbursed at least Sanctioned). A property with no plan, or a plan with no
        // milestones, is never settled.
        bool settled = p.ActualPossessionDate is null && planView is not null && planView.Milestones is { Count: > 0 }
            ? planView.Milestones.All(m => m.Status == MilestoneStatus.Paid)
              && loanCards.All(l => l.Status is LoanStatus.Closed or LoanStatus.Foreclosed
                  || l.Disbursed >= l.Sanctioned)
            : false;

        PropertySummary summary = await SummariseAsync(p, today, ct);
        return new PropertyDetail(summary, ToInput(p), planView, demandViews, costViews, paymentViews, breakdown,
            split, loanCards, timeline, valuations, shares, progress, settled);
    }

    public async Task<Guid> AddAsync(Guid householdId, PropertyInput input, CancellationToken ct = default)
    {
        Validate(input);
        // Every property is backed by a manual asset that starts at zero cost, so it shows in net
        // worth. Its value comes from valuation snapshots.
        ManualAsset asset = new()
        {
            HouseholdId = householdId,
            Name = input.Name.Trim(),
            AssetClass = AssetClass.RealEstate,
            AcquisitionDate = input.BookingDate ?? input.AgreementDate,
            AcquisitionCost = 0,
            IconKey = "home",
        };
        db.ManualAssets.Add(asset);
        // An opening snapshot of zero is recorded, so the asset has a value row from the start.
        db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = householdId,
            ManualAssetId = asset.Id,
            AsOfDate = input.BookingDate ?? input.AgreementDate ?? DateOnly.MinValue.AddDays(1),
            Value = 0,
            Source = ValuationSource.Manual,
        });
        Property p = new()
        {
            HouseholdId = householdId,
            ManualAssetId = asset.Id,
            Name = input.Name.Trim(),
            Type = input.Type,
            Status = input.Status,
            AgreementValue = input.AgreementValue,
        };
        Apply(p, input);
        db.Properties.Add(p);
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return p.Id;
    }

    public async Task UpdateAsync(Guid householdId, Guid id, PropertyInput input, CancellationToken ct = default)
    {
        Validate(input);
        Property p = await FindAsync(householdId, id, ct);
        Apply(p, input);
        ManualAsset asset = await db.ManualAssets.FirstAsync(a => a.Id == p.ManualAssetId, ct);
        asset.Name = p.Name;
        // An acquisition date that is already set is never overwritten by later edits.
        if (asset.AcquisitionDate is null)
        {
            asset.AcquisitionDate = input.BookingDate ?? input.AgreementDate;
        }

        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
    }

    public async Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        // Property.ManualAssetId is a plain guid, so the asset goes with the property: an orphaned value row would
        // make the net-worth report lie.
        Property? property = await db.Properties.FirstOrDefaultAsync(p => p.Id == id && p.HouseholdId == householdId, ct);
        if (property is null)
        {
            return false;
        }

        // Funding is removed through its own service first.
        List<Guid> fundingIds = await db.FundingLines.Where(f => f.PropertyId == id).Select(f => f.Id).ToListAsync(ct);
        // Each funding line goes through the funding service, one at a time, before the demands
        // and cost lines it points to are removed below.
        foreach (Guid fid in fundingIds)
        {
            await funding.RemoveAsync(householdId, fid, ct);
        }

        // Only Pending bills are removed. Bills in any other status keep their PropertyId.
        db.ScheduledTransactions.RemoveRange(await db.ScheduledTransactions.Where(s => s.PropertyId == id && s.Status == ScheduledTransactionStatus.Pending).ToListAsync(ct));
        db.BuilderDemands.RemoveRange(await db.BuilderDemands.Where(d => d.PropertyId == id).ToListAsync(ct));
        db.PropertyCostLines.RemoveRange(await db.PropertyCostLines.Where(c => c.PropertyId == id).ToListAsync(ct));

        // Milestones go with their plan.
        List<PaymentPlan> plans = await db.PaymentPlans.Include(x => x.Milestones).Where(x => x.PropertyId == id).ToListAsync(ct);
        foreach (PaymentPlan pl in plans)
        {
            db.PlanMilestones.RemoveRange(pl.Milestones);
        }

        db.PaymentPlans.RemoveRange(plans);

        db.Properties.Remove(property);

        ManualAsset? asset = await db.ManualAssets.FirstOrDefaultAsync(a => a.Id == property.ManualAssetId, ct);
        if (asset is not null)
        {
            db.ManualAssets.Remove(asset);
        }

        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return true;
    }

    /// <summary>A state change the engine cares about (possession; a sale). The possession date is recorded for
    /// the statuses that carry one.</summary>
    public async Task SetStatusAsync(Guid householdId, Guid id, PropertyStatus status, DateOnly? possessionDate,
        CancellationToken ct = default)
    {
        Property p = await FindAsync(householdId, id, ct);
        p.Status = status;
        // The date is recorded only for these three statuses and only when one is given. Otherwise
        // the stored possession date is left unchanged.
        if ((status == PropertyStatus.HandedOver || status == PropertyStatus.Sold || status == PropertyStatus.UnderConstruction)
            && possessionDate is DateOnly d)
        {
            p.ActualPossessionDate = d;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task AddValuationAsync(Guid householdId, Guid id, decimal value, DateOnly asOf,
        CancellationToken ct = default)
    {
        // Zero is allowed. Only negative valuations are refused.
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        Property p = await FindAsync(householdId, id, ct);
        db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = householdId,
            ManualAssetId = p.ManualAssetId,
            AsOfDate = asOf,
            Value = value,
            Source = ValuationSource.Manual,
        });
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<PlanIssue>> SavePlanAsync(Guid householdId, Guid id, PaymentPlanInput input,
        CancellationToken ct = default)
    {
        Property p = await FindAsync(householdId, id, ct);
        List<PlanRow> rows = input.Milestones.Select(m => new PlanRow(m.Order, m.Name, m.Percent, m.Amount,
            m.GstApplicable, m.ExpectedDate)).ToList();
        IReadOnlyList<PlanIssue> issues = PaymentPlanValidator.Validate(rows, p.AgreementValue);
        // Validation errors return before anything is touched. Warnings-only issue lists still
        // save and are handed back.
        if (issues.Any(i => i.IsError))
        {
            return issues;
        }

        PaymentPlan? plan = await db.PaymentPlans.Include(x => x.Milestones)
            .FirstOrDefaultAsync(x => x.PropertyId == id, ct);
        if (plan is null)
        {
            plan = new PaymentPlan { HouseholdId = householdId, PropertyId = id, Name = input.Name, Kind = input.Kind,
                GstPercent = input.GstPercent, Source = input.Source };
            db.PaymentPlans.Add(plan);
        }
        else
        {
            plan.Name = input.Name;
            plan.Kind = input.Kind;
            plan.GstPercent = input.GstPercent;
            // A null source on input keeps the stored source. For a new plan, the input value is
            // used as given.
            plan.Source = input.Source ?? plan.Source;
        }

        // Adjust milestones in place rather than discarding them: a milestone that has taken funding must keep its
        // identity, or history pointed at a row that no longer exists.
        Dictionary<int, PlanMilestone> existing = plan.Milestones.ToDictionary(m => m.Order);
        HashSet<Guid> keep = new();
        foreach (MilestoneInput m in input.Milestones.OrderBy(m => m.Order))
        {
            if (!existing.TryGetValue(m.Order, out PlanMilestone? row))
            {
                row = new PlanMilestone { HouseholdId = householdId, PlanId = plan.Id, Order = m.Order, Name = m.Name.Trim() };
                plan.Milestones.Add(row);
                db.PlanMilestones.Add(row);
            }

            row.Name = m.Name.Trim();
            row.Percent = m.Percent;
            row.Amount = m.Amount;
            row.GstApplicable = m.GstApplicable;
            row.ExpectedDate = m.ExpectedDate;
            keep.Add(row.Id);
        }

        // The removals are copied into a list first, because removing from plan.Milestones while
        // enumerating it would throw.
        foreach (PlanMilestone gone in plan.Milestones.Where(m => !keep.Contains(m.Id)).ToList())
        {
            plan.Milestones.Remove(gone);
            db.PlanMilestones.Remove(gone);
        }

        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return issues;
    }

    /// <summary>The milestone structure of each plan kind, as a Payment Plan form's starting draft.
    ///
    /// Each step records its percentage with the amount left empty, so the form does not fabricate a number the
    /// builder never quoted. GST is flagged on every step; the rate itself stays the household's. Dates are empty
    /// throughout: they are builder-specific.</summary>
    public Task<IReadOnlyList<MilestoneInput>> PlanTemplate(PaymentPlanKind kind)
    {
        IReadOnlyList<MilestoneInput> steps = kind switch
        {
            // Booking, agreement, plinth, the slabs, brickwork/plaster, flooring, possession — ten steps.
            PaymentPlanKind.ConstructionLinked => new[]
            {
                new MilestoneInput(1, "Booking", 10m, null, true, null),
                new MilestoneInput(2, "Agreement", 10m, null, true, null),
                new MilestoneInput(3, "Plinth", 10m, null, true, null),
                new MilestoneInput(4, "3rd slab", 10m, null, true, null),
                new MilestoneInput(5, "6th slab", 10m, null, true, null),
                new MilestoneInput(6, "9th slab", 10m, null, true, null),
                new MilestoneInput(7, "Top slab", 10m, null, true, null),
                new MilestoneInput(8, "Brickwork and plaster", 10m, null, true, null),
                new MilestoneInput(9, "Flooring and finishing", 10m, null, true, null),
                new MilestoneInput(10, "Possession", 10m, null, true, null),
            },
            // 10% at booking, then 15% at each interval and at possession.
            PaymentPlanKind.TimeLinked => new[]
            {
                new MilestoneInput(1, "Booking", 10m, null, true, null),
                new MilestoneInput(2, "Within 30 days", 15m, null, true, null),
                new MilestoneInput(3, "Within 90 days", 15m, null, true, null),
                new MilestoneInput(4, "Within 180 days", 15m, null, true, null),
                new MilestoneInput(5, "Within 270 days", 15m, null, true, null),
                new MilestoneInput(6, "Within 360 days", 15m, null, true, null),
                new MilestoneInput(7, "Possession", 15m, null, true, null),
            },
            // "Booking, agreement, possession."
            PaymentPlanKind.Custom => new[]
            {
                new MilestoneInput(1, "Booking", 10m, null, true, null),
                new MilestoneInput(2, "Agreement", 20m, null, true, null),
                new MilestoneInput(3, "Possession", 70m, null, true, null),
            },
            _ => Array.Empty<MilestoneInput>(),
        };
        return Task.FromResult(steps);
    }

    public async Task<Guid> AddDemandAsync(Guid householdId, Guid id, DemandInput input, CancellationToken ct = default)
    {
        await FindAsync(householdId, id, ct);
        // Demands with no base amount are refused. GST and interest alone cannot make a demand.
        if (input.BaseAmount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "A demand needs an amount.");
        }

        BuilderDemand d = new() { HouseholdId = householdId, PropertyId = id, Status = DemandStatus.Open };
        Apply(d, input);
        db.BuilderDemands.Add(d);
        await TouchMilestoneAsync(householdId, input.MilestoneId, input.DemandDate, ct);
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return d.Id;
    }

    public async Task UpdateDemandAsync(Guid householdId, Guid demandId, DemandInput input,
        CancellationToken ct = default)
    {
        BuilderDemand d = await db.BuilderDemands.Include(x => x.Funding)
            .FirstOrDefaultAsync(x => x.Id == demandId && x.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("Demand not found.");
        Apply(d, input);

        decimal paid = d.Funding.Sum(f => f.Amount);
        if (d.Status != DemandStatus.Cancelled)
        {
            // The half-cent tolerance keeps rounding from leaving a demand PartlyPaid forever. With a
            // total of 1180.00 and payments of 1179.996, the sum plus 0.005 reaches the total, so
            // the demand counts as Paid. A Cancelled demand keeps its status whatever was paid.
            d.Status = paid <= 0 ? DemandStatus.Open
                : paid + 0.005m >= d.Total ? DemandStatus.Paid : DemandStatus.PartlyPaid;
        }

        await TouchMilestoneAsync(householdId, input.MilestoneId, input.DemandDate, ct);
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
    }

    public async Task CancelDemandAsync(Guid householdId, Guid demandId, CancellationToken ct = default)
    {
        BuilderDemand? d = await db.BuilderDemands.Include(x => x.Funding)
            .FirstOrDefaultAsync(x => x.Id == demandId && x.HouseholdId == householdId, ct);
        if (d is null)
        {
            throw new InvalidOperationException("Demand not found.");
        }

        // A demand with payments cannot be cancelled. Its funding must be removed first, so a
        // Cancelled demand never carries money.
        if (d.Funding.Count > 0)
        {
            throw new InvalidOperationException("Remove its payments first.");
        }

        d.Status = DemandStatus.Cancelled;
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
    }

    public async Task<Guid> AddCostLineAsync(Guid householdId, Guid id, CostLineInput input, CancellationToken ct = default)
    {
        await FindAsync(householdId, id, ct);
        if (input.Amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "A cost line needs an amount.");
        }

        PropertyCostLine line = new()
        {
            HouseholdId = householdId,
            PropertyId = id,
            Description = input.Description.Trim(),
            Status = CostLineStatus.Due,
        };
        Apply(line, input);
        db.PropertyCostLines.Add(line);
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return line.Id;
    }

    public async Task UpdateCostLineAsync(Guid householdId, Guid costLineId, CostLineInput input,
        CancellationToken ct = default)
    {
        PropertyCostLine line = await db.PropertyCostLines.Include(x => x.Funding)
            .FirstOrDefaultAsync(x => x.Id == costLineId && x.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("Cost line not found.");
        Apply(line, input);
        if (line.Status != CostLineStatus.Cancelled)
        {
            // The same half-cent tolerance as for demands. A Cancelled line keeps its status, and
            // any other line becomes Paid or Due purely from its funding.
            line.Status = line.Funding.Sum(f => f.Amount) + 0.005m >= line.Amount
                ? CostLineStatus.Paid : CostLineStatus.Due;
        }

        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
    }

    public async Task<bool> RemoveCostLineAsync(Guid householdId, Guid costLineId, CancellationToken ct = default)
    {
        PropertyCostLine? line = await db.PropertyCostLines.Include(x => x.Funding)
            .FirstOrDefaultAsync(x => x.Id == costLineId && x.HouseholdId == householdId, ct);
        if (line is null)
        {
            return false;
        }

        // A line with funding is refused for the same reason, so removing it never leaves payments
        // pointing at nothing.
        if (line.Funding.Count > 0)
        {
            throw new InvalidOperationException("Remove its payments first.");
        }

        db.PropertyCostLines.Remove(line);
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return true;
    }

    /// <summary>A recurring expense the property keeps asking for: books a spend on its due date and again on every
    /// schedule after. The stored amount is negative by the engine's sign rule.
    ///
    /// Books into the household's own <c>Property</c> spend category, creating it when it does not exist yet.</summary>
    public async Task<Guid> AddBillAsync(Guid householdId, Guid id, PropertyBillInput input,
        CancellationToken ct = default)
    {
        Property property = await FindAsync(householdId, id, ct);
        if (input.Amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "A bill needs an amount.");
        }

        // The category is matched on name, ignoring case, and created as an Expense category only
        // when none matches.
        Guid categoryId = (await transactions.ListCategoriesAsync(householdId, ct))
            .FirstOrDefault(c => string.Equals(c.Name, BillCategoryName, StringComparison.OrdinalIgnoreCase))?.Id
            ?? await transactions.AddCategoryAsync(householdId, BillCategoryName, "home", CategoryKind.Expense, ct);
        ScheduledTransaction bill = new()
        {
            HouseholdId = householdId,
            AccountId = input.AccountId,
            CategoryId = categoryId,
            DueDate = input.FirstDue,
            Amount = -input.Amount,
            Description = property.Name + " · " + input.Description.Trim(),
            Frequency = input.Frequency,
            Status = ScheduledTransactionStatus.Pending,
            PropertyId = id,
            Notes = input.Notes,
        };
        db.ScheduledTransactions.Add(bill);
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return bill.Id;
    }

    public async Task<bool> RemoveBillAsync(Guid householdId, Guid billId, CancellationToken ct = default)
    {
        ScheduledTransaction? bill = await db.ScheduledTransactions.FirstOrDefaultAsync(
            s => s.Id == billId && s.HouseholdId == householdId && s.PropertyId != null, ct);
        if (bill is null)
        {
            return false;
        }

        db.ScheduledTransactions.Remove(bill);
        await db.SaveChangesAsync(ct);
        replan.NotifyChanged();
        return true;
    }

    // ---------------------------------------------------------------- projections

    private async Task<PropertySummary> SummariseAsync(Property p, DateOnly today, CancellationToken ct)
    {
        decimal funded = await db.FundingLines.Where(f => f.PropertyId == p.Id)
            .SumAsync(f => f.Amount, ct);
        var openDemands = await db.BuilderDemands
            .Where(d => d.PropertyId == p.Id && (d.Status == DemandStatus.Open || d.Status == DemandStatus.PartlyPaid))
            .Select(d => new { d.Id, d.DueDate, Total = d.BaseAmount + d.GstAmount + d.LatePaymentInterest,
                Paid = d.Funding.Sum(f => f.Amount) })
            .ToListAsync(ct);
        var openCosts = await db.PropertyCostLines
            .Where(c => c.PropertyId == p.Id && c.Status == CostLineStatus.Due)
            .Select(c => new { c.Id, c.DueDate, c.Description, Outstanding = c.Amount - c.Funding.Sum(f => f.Amount) })
            .ToListAsync(ct);
        PaymentPlan? plan = await db.PaymentPlans.Include(x => x.Milestones)
            .FirstOrDefaultAsync(x => x.PropertyId == p.Id, ct);
        // With no plan, the agreement value is the total, without GST. With a plan, each milestone
        // adds its amount plus GST where flagged. For example, 1000 at 18% becomes 1180.
        decimal planTotal = plan is null ? p.AgreementValue : plan.Milestones.Sum(m =>
        {
            decimal amount = PaymentPlanValidator.AmountOf(new PlanRow(m.Order, m.Name, m.Percent, m.Amount,
                m.GstApplicable, m.ExpectedDate), p.AgreementValue);
            return amount + (m.GstApplicable ? PaymentPlanValidator.GstOn(amount, plan.GstPercent) : 0);
        });
        decimal demanded = await db.BuilderDemands.Where(d => d.PropertyId == p.Id && d.Status != DemandStatus.Cancelled)
            .SumAsync(d => d.BaseAmount + d.GstAmount, ct);
        // What the plan still expects beyond the demands raised, including GST. Cancelled demands
        // do not count, and it is never negative. With a plan total of 1180 and 1500 already
        // demanded, this is 0.
        decimal notYetDemanded = Math.Max(0, planTotal - demanded);
        // Only Open or PartlyPaid demands and Due cost lines contribute their unpaid balance.
        // Late interest counts in a demand's open total, but not in the demanded figure above.
        decimal outstanding = openDemands.Sum(d => d.Total - d.Paid) + openCosts.Sum(c => c.Outstanding) + notYetDemanded;
        decimal value = await SnapshotOrder.NewestFirst(db.ValuationSnapshots.Where(v => v.ManualAssetId == p.ManualAssetId))
            .Select(v => (decimal?)v.Value)
            .FirstOrDefaultAsync(ct) ?? 0;
        IReadOnlyList<PropertyLoanCard> loanCards = await LoanCardsAsync(p.Id, ct);
        decimal loansOutstanding = await LoansOutstandingAsync(p.Id, today, ct);
        decimal owned = await db.FundingLines.Where(f => f.PropertyId == p.Id && f.Source != FundingSource.LoanDisbursement)
            .SumAsync(f => f.Amount, ct);
        // This is the own-money share of all funding, rounded to one decimal place. An owned
        // amount of 300 against 1000 funded gives 30.0. When nothing is funded the share is 0,
        // which avoids dividing by zero.
        decimal pct = funded == 0 ? 0 : Math.Round(owned * 100 / funded, 1);

        // The earliest thing with an amount still to pay: an open demand or an open, dated cost line.
        NextPayment? next = null;
        var d = openDemands.OrderBy(x => x.DueDate).FirstOrDefault();
        if (d is not null)
        {
            next = new NextPayment(d.DueDate, d.Total - d.Paid, "Builder demand", d.Id);
        }

        var c = openCosts.Where(x => x.DueDate.HasValue).OrderBy(x => x.DueDate).FirstOrDefault();
        // The comparison is strict, so on the same date the builder demand wins over a cost line.
        // Cost lines without a due date are never chosen.
        if (c is not null && (next is null || c.DueDate < next.DueDate))
        {
            next = new NextPayment(c.DueDate!.Value, c.Outstanding, c.Description, c.Id);
        }

        return new PropertySummary(p.Id, p.ManualAssetId, p.Name, p.Type, p.Status, p.City, p.Builder, p.AgreementValue,
            funded, outstanding, value, loansOutstanding, pct, loanCards.Count, next, p.ExpectedPossessionDate);
    }

    private async Task<IReadOnlyList<PropertyLoanCard>> LoanCardsAsync(Guid propertyId, CancellationToken ct)
    {
        List<Loan> loans = await db.Loans.Include(l => l.Institution)
            .Where(l => l.PropertyId == propertyId).ToListAsync(ct);
        if (loans.Count == 0)
        {
            return Array.Empty<PropertyLoanCard>();
        }

        List<Guid> ids = loans.Select(l => l.Id).ToList();
        var disbursed = await db.LoanEvents.Where(e => ids.Contains(e.LoanId)
                && e.Kind == LoanEventKind.Disbursement && e.Status == LoanEventStatus.Actual)
            .GroupBy(e => e.LoanId).Select(g => new { LoanId = g.Key, Amount = g.Sum(e => e.Amount) })
            .ToListAsync(ct);
        return loans.Select(l => new PropertyLoanCard(l.Id, l.Name, l.Institution?.DisplayName, l.Status,
            l.SanctionedAmount, disbursed.FirstOrDefault(d => d.LoanId == l.Id)?.Amount ?? 0)).ToList();
    }

    /// <summary>What the property's live loans still owe on <paramref name="today"/>, replayed from their events.
    /// A loan the replay refuses to run is left out of the sum rather than failing the whole screen.</summary>
    private async Task<decimal> LoansOutstandingAsync(Guid propertyId, DateOnly today, CancellationToken ct)
    {
        List<Loan> loans = await db.Loans.Where(l => l.PropertyId == propertyId
            && l.Status != LoanStatus.Sanctioned && l.Status != LoanStatus.Closed && l.Status != LoanStatus.Foreclosed)
            .ToListAsync(ct);
        if (loans.Count == 0)
        {
            return 0;
        }

        decimal total = 0;
        foreach (Loan loan in loans)
        {
            List<LoanEventRow> events = await db.LoanEvents.Where(e => e.LoanId == loan.Id).ToListAsync(ct);
            try
            {
                // Only ArgumentOutOfRangeException from the replay is swallowed, which drops that
                // loan from the total. Any other exception still fails the call.
                total += LoanReplay.Run(loan.ToSpec(), events.Select(e => e.ToEvent())).OutstandingOn(today);
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        return total;
    }

    private static PaymentPlanView PlanView(PaymentPlan plan, decimal agreementValue, List<BuilderDemand> demands)
    {
        List<MilestoneView> milestones = plan.Milestones.OrderBy(m => m.Order).Select(m =>
        {
            decimal amount = PaymentPlanValidator.AmountOf(new PlanRow(m.Order, m.Name, m.Percent, m.Amount,
                m.GstApplicable, m.ExpectedDate), agreementValue);
            decimal gst = m.GstApplicable ? PaymentPlanValidator.GstOn(amount, plan.GstPercent) : 0;
            List<BuilderDemand> linked = demands.Where(d => d.MilestoneId == m.Id && d.Status != DemandStatus.Cancelled).ToList();
            return new MilestoneView(m.Id, m.Order, m.Name, m.Percent, m.Amount, m.GstApplicable, m.ExpectedDate,
                m.ActualDate, m.Status, amount, gst, linked.Sum(d => d.Total), linked.Sum(d => d.Funding.Sum(f => f.Amount)));
        }).ToList();
        return new PaymentPlanView(plan.Id, plan.Name, plan.Kind, plan.GstPercent, plan.Source, milestones);
    }

    private static DemandView DemandView(BuilderDemand d)
        => new(d.Id, d.MilestoneId, d.Milestone?.Name, d.DemandDate, d.DueDate, d.BaseAmount, d.GstAmount,
            d.LatePaymentInterest, d.Funding.Sum(f => f.Amount), d.Status, d.Reference, d.Notes);

    private static CostLineView CostLineView(PropertyCostLine c)
        => new(c.Id, c.Kind, c.Description, c.Amount, c.DueDate, c.PaidDate, c.Status, c.CountsTowardCostBasis, c.Vendor,
            c.LoanId, c.FinancedIntoLoan, c.Funding.Sum(f => f.Amount), c.Notes);

    private static CostBreakdown Breakdown(Property p, PaymentPlanView? plan, List<DemandView> demands, List<CostLineView> costs)
    {
        List<DemandView> live = demands.Where(d => d.Status != DemandStatus.Cancelled).ToList();
        // Payments on a demand are counted against base plus late interest first. Only what goes
        // beyond that is treated as GST. With base 1000, interest 0, GST 180 and 1100 paid,
        // builderPaid is 1000 and builderGstPaid is 100.
        decimal builderPaid = live.Sum(d => Math.Min(d.Paid, d.BaseAmount + d.LatePaymentInterest));
        // GST is settled inside the same funding line: whatever was paid beyond base and interest.
        decimal builderGstPaid = live.Sum(d => Math.Max(0, d.Paid - d.BaseAmount - d.LatePaymentInterest));
        // Without a plan, the agreement value stands in as the base and GST is taken as zero.
        decimal baseTotal = plan?.TotalBase ?? p.AgreementValue;
        decimal gstTotal = plan?.TotalGst ?? 0;
        decimal builderDue = live.Sum(d => d.BaseAmount + d.LatePaymentInterest);
        decimal builderGstDue = live.Sum(d => d.GstAmount);
        // What is still owed takes the larger of the plan's figure and what the builder has
        // actually demanded, so demands above the plan still show up. With a plan base of 5000,
        // demands of 6000 and 4500 paid, 1500 is outstanding. Overpayment is clamped to zero.
        decimal builderBaseOut = Math.Max(0, Math.Max(baseTotal, builderDue) - builderPaid);
        decimal builderGstOut = Math.Max(0, Math.Max(gstTotal, builderGstDue) - builderGstPaid);

        List<CostLineView> spend = costs.Where(c => c.Status != CostLineStatus.Cancelled).ToList();
        List<CostLineView> gstLines = spend.Where(c => c.Kind == CostLineKind.Gst).ToList();
        List<CostLineView> home = spend.Where(c => IsHomeKind(c.Kind)).ToList();
        List<CostLineView> other = spend.Where(c => c.Kind != CostLineKind.Gst && !IsHomeKind(c.Kind)).ToList();

        List<CostByKind> byKind = spend.GroupBy(c => c.Kind)
            .Select(g => new CostByKind(g.Key.ToString(), g.Sum(c => c.Paid), g.Sum(c => c.Outstanding))).ToList();
        // The builder row goes first, ahead of the cost kinds grouped by enum name. Cancelled lines
        // are already left out.
        byKind.Insert(0, new CostByKind("Builder", builderPaid, builderBaseOut));

        return new CostBreakdown(
            p.AgreementValue,
            builderPaid,
            builderBaseOut,
            builderGstPaid + gstLines.Sum(c => c.Paid),
            builderGstOut + gstLines.Sum(c => c.Outstanding),
            other.Sum(c => c.Paid),
            other.Sum(c => c.Outstanding),
            home.Sum(c => c.Paid),
            home.Sum(c => c.Outstanding),
            byKind);
    }

    /// <summary>
    /// Interiors and renovation count as improvements to the home, not as part of buying the
    /// property.
    /// </summary>
    internal static bool IsHomeKind(CostLineKind k) => k is CostLineKind.Interiors or CostLineKind.Renovation;

    private static IReadOnlyList<TimelineEvent> Timeline(Property p, List<DemandView> demands, List<FundingView> funding,
        IReadOnlyList<PropertyLoanCard> loans)
    {
        List<TimelineEvent> events = new();
        if (p.BookingDate is DateOnly bd)
        {
            events.Add(new TimelineEvent(bd, "booking", "Booked", null, p.Id));
        }

        if (p.AgreementDate is DateOnly ad)
        {
            events.Add(new TimelineEvent(ad, "agreement", "Agreement signed", null, p.Id));
        }

        if (p.RegistrationDate is DateOnly rd)
        {
            events.Add(new TimelineEvent(rd, "registration", "Registered", null, p.Id));
        }

        if (p.ActualPossessionDate is DateOnly pd)
        {
            events.Add(new TimelineEvent(pd, "possession", "Possession", null, p.Id));
        }
        else if (p.ExpectedPossessionDate is DateOnly epd)
        {
            events.Add(new TimelineEvent(epd, "possession-expected", "Possession expected", null, p.Id));
        }

        foreach (DemandView d in demands.Where(d => d.Status != DemandStatus.Cancelled))
        {
            events.Add(new TimelineEvent(d.DemandDate, "demand", (d.MilestoneName ?? "Builder") + " demand", d.Total, d.Id));
        }

        foreach (FundingView f in funding)
        {
            events.Add(new TimelineEvent(f.Date, f.Source == FundingSource.LoanDisbursement ? "disbursement" : "payment",
                "Paid " + f.Target + (f.AccountName is null ? "" : " from " + f.AccountName), f.Amount, f.Id));
        }

        // OrderBy is stable, so events on the same date keep the order in which they were added:
        // property dates, then demands, then payments.
        return events.OrderBy(e => e.Date).ToList();
    }

    // ---------------------------------------------------------------- helpers

    private async Task TouchMilestoneAsync(Guid householdId, Guid? milestoneId, DateOnly demandDate, CancellationToken ct)
    {
        if (milestoneId is null)
        {
            return;
        }

        PlanMilestone? m = await db.PlanMilestones.FirstOrDefaultAsync(
            x => x.Id == milestoneId && x.HouseholdId == householdId, ct);
        if (m is null)
        {
            return;
        }

        // The date it actually became due is recorded once.
        m.ActualDate ??= demandDate;
        if (m.Status == MilestoneStatus.Expected)
        {
            m.Status = MilestoneStatus.Demanded;
        }
    }

    private static void Validate(PropertyInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
        {
            throw new ArgumentException("Give the property a name.", nameof(input));
        }

        if (input.AgreementValue < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "The agreement value cannot be negative.");
        }

        // Shares held jointly are fractions of the home. A set that does not total 100% is a data-entry slip
        // this screen exists to catch at once.
        if (input.Shares is { Count: > 0 })
        {
            decimal total = input.Shares.Sum(s => s.Percent);
            // A tolerance of 0.05 lets rounded thirds pass. Three shares of 33.33 total 99.99 and
            // are accepted, while 99.9 is rejected. An empty or missing share list skips the
            // check.
            if (Math.Abs(total - 100m) > 0.05m)
            {
                throw new ArgumentException("Ownership shares must add up to 100%.", nameof(input));
            }
        }
    }

    private static void Apply(Property p, PropertyInput i)
    {
        p.Name = i.Name.Trim();
        p.Type = i.Type;
        p.Status = i.Status;
        p.AgreementValue = i.AgreementValue;
        p.AddressLine = Blank(i.AddressLine);
        p.City = Blank(i.City);
        p.State = Blank(i.State);
        p.PinCode = Blank(i.PinCode);
        p.Builder = Blank(i.Builder);
        p.ProjectName = Blank(i.ProjectName);
        p.UnitNumber = Blank(i.UnitNumber);
        p.ReraNumber = Blank(i.ReraNumber);
        p.CarpetAreaSqFt = i.CarpetAreaSqFt;
        p.BuiltUpAreaSqFt = i.BuiltUpAreaSqFt;
        p.BookingDate = i.BookingDate;
        p.AgreementDate = i.AgreementDate;
        p.RegistrationDate = i.RegistrationDate;
        p.ExpectedPossessionDate = i.ExpectedPossessionDate;
        p.ActualPossessionDate = i.ActualPossessionDate;
        p.RequiredOwnContributionPercent = i.RequiredOwnContributionPercent;
        // An empty share list is stored as null, not as an empty JSON array.
        p.OwnershipSharesJson = i.Shares is { Count: > 0 } ? JsonSerializer.Serialize(i.Shares) : null;
        p.Notes = Blank(i.Notes);
    }

    private static void Apply(BuilderDemand d, DemandInput i)
    {
        d.MilestoneId = i.MilestoneId;
        d.DemandDate = i.DemandDate;
        d.DueDate = i.DueDate;
        d.BaseAmount = i.BaseAmount;
        d.GstAmount = i.GstAmount;
        d.LatePaymentInterest = i.LatePaymentInterest;
        d.Reference = Blank(i.Reference);
        d.Notes = Blank(i.Notes);
    }

    private static void Apply(PropertyCostLine c, CostLineInput i)
    {
        c.Kind = i.Kind;
        c.Description = i.Description.Trim();
        c.Amount = i.Amount;
        c.DueDate = i.DueDate;
        c.Vendor = Blank(i.Vendor);
        c.CountsTowardCostBasis = i.CountsTowardCostBasis;
        c.LoanId = i.LoanId;
        c.FinancedIntoLoan = i.FinancedIntoLoan;
        c.Notes = Blank(i.Notes);
    }

    private static PropertyInput ToInput(Property p)
        => new(p.Name, p.Type, p.Status, p.AgreementValue, p.AddressLine, p.City, p.State, p.PinCode, p.Builder,
            p.ProjectName, p.UnitNumber, p.ReraNumber, p.CarpetAreaSqFt, p.BuiltUpAreaSqFt, p.BookingDate, p.AgreementDate,
            p.RegistrationDate, p.ExpectedPossessionDate, p.ActualPossessionDate, p.RequiredOwnContributionPercent,
            Shares(p.OwnershipSharesJson), p.Notes);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<OwnershipShare> Shares(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<OwnershipShare>();
        }

        try
        {
            // Unreadable JSON, and a literal JSON null, both yield an empty list instead of
            // throwing.
            return JsonSerializer.Deserialize<List<OwnershipShare>>(json, Json) ?? new List<OwnershipShare>();
        }
        catch (JsonException)
        {
            return Array.Empty<OwnershipShare>();
        }
    }

    private async Task<Property> FindAsync(Guid householdId, Guid id, CancellationToken ct)
        => await db.Properties.FirstOrDefaultAsync(p => p.Id == id && p.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("Property not found.");

    /// <summary>
    /// Whitespace-only text is stored as null, and other text is stored trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
