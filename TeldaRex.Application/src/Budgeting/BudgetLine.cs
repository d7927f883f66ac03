using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Budgeting;

/// <summary>
/// One category row for the budget body. <see cref="Limit"/> is what you set for the category;
/// <see cref="Spent"/> is what you have spent against it. <see cref="OwnLimit"/> and
/// <see cref="OwnSpent"/> keep just the category's own slice apart from its subcategories', and
/// <see cref="HasChildren"/> says whether the row has an expand-toggle.
/// </summary>
public sealed record BudgetLine(
    Guid? CategoryId,
    string Name,
    string IconKey,
    decimal Limit,
    decimal Spent)
{
    /// <summary>The category this one nests under; null for a root row.</summary>
    public Guid? ParentId { get; init; }

    /// <summary>
    /// The category's necessity label (<see cref="CategoryNecessity"/>). Null means unset.
    /// </summary>
    public CategoryNecessity? Necessity { get; init; }

    /// <summary>True when this category has subcategories, so the row shows an expand control.</summary>
    public bool HasChildren { get; init; }

    /// <summary>This category's own limit, excluding its subcategories' rolled-in limits.</summary>
    public decimal OwnLimit { get; init; }

    /// <summary>This category's own spend, excluding its subcategories' rolled-in spend.</summary>
    public decimal OwnSpent { get; init; }

    /// <summary>
    /// True when this row came from a budget plan's schedule rather than from actual spending.
    /// </summary>
    public bool FromSchedule { get; init; }

    /// <summary>True when a limit is set, i.e. there is something to track against.</summary>
    public bool HasLimit => Limit > 0;

    /// <summary>Spend against the limit, clamped 0..1 — for the bar's width only. Zero without a limit.</summary>
    public double Progress => HasLimit ? Math.Clamp((double)(Spent / Limit), 0, 1) : 0;

    /// <summary>True when a limit is set and the spend is past it.</summary>
    public bool IsOver => HasLimit && Spent > Limit;

    /// <summary>Limit minus spent; negative when over.</summary>
    public decimal Remaining => Limit - Spent;
}
