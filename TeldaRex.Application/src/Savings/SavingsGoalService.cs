/*
 * Manages a household's savings goals over the database context. It builds a summary that adds
 * tagged transactions to each goal's stored amount, tags or untags transactions, and adds, edits
 * or deletes goals. Each lookup filters on the household id, so a record from another household
 * reports as not found. Add and update clean the input with the private helpers and check that the
 * name is free before any write. Every change ends with one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Savings;

/// <inheritdoc cref="ISavingsGoalService"/>
public sealed class SavingsGoalService : ISavingsGoalService
{
    private readonly ITeldaRexDbContext _db;

    /// <summary>Creates the service.</summary>
    public SavingsGoalService(ITeldaRexDbContext db) => _db = db;

    /// <inheritdoc />
    public async Task<SavingsSummary> GetSummaryAsync(Guid householdId, CancellationToken ct = default)
    {
        // Tagged spending out: each goal's transactions are negative, so negate the sum.
        var goals = await _db.SavingsGoals.Where(g => g.HouseholdId == householdId)
            .Select(g => new
            {
                g.Id,
                g.Name,
                g.SavedAmount,
                g.TargetAmount,
                g.TargetDate,
                g.IconKey,
                g.PlannedMonthly,
            })
            .ToListAsync(ct);

        // Returns an empty summary when the household has no goals, so the transaction query never
        // runs.
        if (goals.Count == 0)
        {
            return new SavingsSummary(0m, 0m, 0, 0d, []);
        }

        // Grouping and summing run in the database. Untagged transactions are excluded, so only
        // goals with at least one tagged transaction get a row.
        var tagged = await _db.Transactions
            .Where(t => t.HouseholdId == householdId && t.SavingsGoalId != null)
            .GroupBy(t => t.SavingsGoalId!.Value)
            .Select(g => new { GoalId = g.Key, Contributed = -g.Sum(t => t.Amount), Count = g.Count() })
            .ToListAsync(ct);
        var byGoal = tagged.ToDictionary(t => t.GoalId, t => (t.Contributed, t.Count));

        IReadOnlyList<SavingsGoalDto> items = [.. goals
            .Select(g =>
            {
                // A goal with no tagged transactions gets the default tuple (0, 0). Example:
                // SavedAmount 100 with tagged amounts -30 and -20 gives contributed 50, count 2
                // and saved 150.
                var (contributed, count) = byGoal.GetValueOrDefault(g.Id);
                var saved = g.SavedAmount + contributed;
                // Progress is saved over target, clamped to 0..1. For example, 150 of 200 gives
                // 0.75. A target of 0 gives 0 progress and never counts as reached.
                return new SavingsGoalDto(
                    g.Id,
                    g.Name,
                    saved,
                    g.TargetAmount,
                    g.TargetAmount <= 0m ? 0d : Math.Clamp((double)(saved / g.TargetAmount), 0d, 1d),
                    g.TargetDate,
                    saved >= g.TargetAmount && g.TargetAmount > 0m,
                    g.IconKey,
                    contributed,
                    count,
                    g.PlannedMonthly);
            })
            .OrderByDescending(g => g.Saved)];

        decimal totalSaved = items.Sum(g => g.Saved);
        decimal totalTarget = items.Sum(g => g.Target);
        // Overall progress uses the summed totals, not an average of the per-goal fractions. For
        // example, 450 saved against 400 targeted is clamped to 1.
        double fraction = totalTarget <= 0m ? 0d : Math.Clamp((double)(totalSaved / totalTarget), 0d, 1d);

        return new SavingsSummary(totalSaved, totalTarget, items.Count, fraction, items);
    }

    /// <inheritdoc />
    public async Task TagTransactionAsync(Guid householdId, Guid transactionId, Guid? goalId, CancellationToken ct = default)
    {
        var transaction = await _db.Transactions
            .FirstOrDefaultAsync(t => t.Id == transactionId && t.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException($"Transaction {transactionId} not found.");

        // A null goalId skips the existence check and clears the transaction's tag.
        if (goalId is { } id && !await _db.SavingsGoals.AnyAsync(g => g.Id == id && g.HouseholdId == householdId, ct))
        {
            throw new InvalidOperationException("Savings goal not found.");
        }

        transaction.SavingsGoalId = goalId;
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task<Guid> AddAsync(Guid householdId, NewSavingsGoal input, CancellationToken ct = default)
    {
        var name = CleanName(input.Name);
        await EnsureNameFreeAsync(householdId, name, excludeId: null, ct);

        // A negative target or opening amount is stored as 0.
        var goal = new SavingsGoal
        {
            HouseholdId = householdId,
            Name = name,
            TargetAmount = Math.Max(0m, input.Target),
            SavedAmount = Math.Max(0m, input.Opening),
            TargetDate = input.TargetDate,
            IconKey = CleanIcon(input.IconKey),
            PlannedMonthly = CleanPlan(input.PlannedMonthly),
        };
        _db.SavingsGoals.Add(goal);
        await _db.SaveChangesAsync(ct);
        return goal.Id;
    }

    /// <inheritdoc />
    public async Task UpdateAsync(Guid householdId, Guid goalId, NewSavingsGoal input, CancellationToken ct = default)
    {
        // The name is validated before the goal is loaded, so a blank name throws even for an
        // unknown goal id.
        var name = CleanName(input.Name);
        var goal = await _db.SavingsGoals.FirstOrDefaultAsync(g => g.Id == goalId && g.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("Savings goal not found.");
        // Passing excludeId lets a goal keep its own name without tripping the duplicate check.
        await EnsureNameFreeAsync(householdId, name, excludeId: goalId, ct);

        goal.Name = name;
        goal.TargetAmount = Math.Max(0m, input.Target);
        // Overwriting SavedAmount with the opening amount loses no tagged contributions, because
        // those are added only when the summary is read.
        goal.SavedAmount = Math.Max(0m, input.Opening);
        goal.TargetDate = input.TargetDate;
        goal.IconKey = CleanIcon(input.IconKey);
        goal.PlannedMonthly = CleanPlan(input.PlannedMonthly);
        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task SetPlannedMonthlyAsync(Guid householdId, Guid goalId, decimal? plannedMonthly, CancellationToken ct = default)
    {
        var goal = await _db.SavingsGoals.FirstOrDefaultAsync(g => g.Id == goalId && g.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("Savings goal not found.");
        goal.PlannedMonthly = CleanPlan(plannedMonthly);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Null, zero and negative plans are all stored as null. For example, 0 clears the plan and 50
    /// keeps it.
    /// </summary>
    private static decimal? CleanPlan(decimal? plannedMonthly) => plannedMonthly is > 0m ? plannedMonthly : null;

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(Guid householdId, Guid goalId, CancellationToken ct = default)
    {
        // A missing goal, or one from another household, returns false instead of throwing.
        var goal = await _db.SavingsGoals.FirstOrDefaultAsync(g => g.Id == goalId && g.HouseholdId == householdId, ct);
        if (goal == null)
        {
            return false;
        }
        _db.SavingsGoals.Remove(goal);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    private static string CleanName(string name)
    {
        // A null or whitespace-only name is treated as empty and rejected.
        var clean = (name ?? "").Trim();
        if (clean.Length == 0)
        {
            throw new InvalidOperationException("A goal needs a name.");
        }
        return clean;
    }

    /// <summary>
    /// A blank icon key becomes null. Otherwise the key is trimmed and lowercased, so " Car "
    /// becomes "car".
    /// </summary>
    private static string? CleanIcon(string? iconKey)
        => string.IsNullOrWhiteSpace(iconKey) ? null : iconKey.Trim().ToLowerInvariant();

    private async Task EnsureNameFreeAsync(Guid householdId, string name, Guid? excludeId, CancellationToken ct)
    {
        // Both sides are lowercased, so "Holiday" and "holiday" count as the same name. With
        // excludeId null, the id condition excludes no goal.
        var lower = name.ToLower();
        var exists = await _db.SavingsGoals.AnyAsync(
            g => g.HouseholdId == householdId && g.Id != excludeId && g.Name.ToLower() == lower, ct);
        if (exists)
        {
            throw new InvalidOperationException($"A “{name}” goal already exists.");
        }
    }
}
