using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaRex.Domain.Services;

/// <summary>A single dated amount. Negative is money out, positive is money back.</summary>
public readonly record struct CashFlow(DateOnly Date, decimal Amount);

/// <summary>
/// Extended internal rate of return on irregular cash flows — the annualised
/// figure a lumpy investment history actually earns. Newton-Raphson with a
/// bisection fallback: pure, so it is testable against worked examples.
/// </summary>
public static class XirrCalculator
{
    /// <summary>
    /// Just above -1, where 1 + rate would reach zero and the discount factor would blow up.
    /// </summary>
    private const double MinRate = -0.9999;
    private const double MaxRate = 10;
    private const double Tolerance = 1e-9;
    private const int MaxIterations = 100;

    /// <summary>
    /// Null when the flows carry no root — all of one sign, or too thin to say —
    /// so the caller reports "not enough data" instead of a number it cannot stand behind.
    /// </summary>
    public static double? Compute(IReadOnlyList<CashFlow> flows)
    {
        if (flows.Count < 2)
            return null;

        // An NPV root needs both an outflow and an inflow; a single sign never crosses zero.
        if (!flows.Any(f => f.Amount > 0) || !flows.Any(f => f.Amount < 0))
            return null;

        var ordered = flows.OrderBy(f => f.Date).ToArray();
        var baseDate = ordered[0].Date;
        // An actual/365 year fraction from the earliest flow, so the first flow is undiscounted.
        var years = ordered.Select(f => (f.Date.DayNumber - baseDate.DayNumber) / 365d).ToArray();
        var amounts = ordered.Select(f => (double)f.Amount).ToArray();

        return NewtonRaphson(amounts, years) ?? Bisect(amounts, years);
    }

    private static double? NewtonRaphson(double[] amounts, double[] years)
    {
        // Initial guess of 10%; divergence from it falls back to bisection rather than failing.
        var rate = 0.1;

        for (var i = 0; i < MaxIterations; i++)
        {
            var value = Npv(amounts, years, rate);
            if (Math.Abs(value) < Tolerance)
                return Clamp(rate);

            var derivative = NpvDerivative(amounts, years, rate);
            // A flat slope would make the Newton step infinite.
            if (Math.Abs(derivative) < double.Epsilon)
                return null;

            var next = rate - value / derivative;
            // A step leaving the bracket is abandoned so bisection can search the full range
            // instead.
            if (double.IsNaN(next) || next <= MinRate || next > MaxRate)
                return null;

            if (Math.Abs(next - rate) < Tolerance)
                return Clamp(next);

            rate = next;
        }

        return null;
    }

    private static double? Bisect(double[] amounts, double[] years)
    {
        double low = MinRate, high = MaxRate;
        var lowValue = Npv(amounts, years, low);
        var highValue = Npv(amounts, years, high);

        // No root in the bracket — the flows never break even within our range.
        if (Math.Sign(lowValue) == Math.Sign(highValue))
            return null;

        for (var i = 0; i < 200; i++)
        {
            var mid = (low + high) / 2;
            var midValue = Npv(amounts, years, mid);

            if (Math.Abs(midValue) < Tolerance || high - low < Tolerance)
                return Clamp(mid);

            if (Math.Sign(midValue) == Math.Sign(lowValue))
            {
                // The end whose sign matches the midpoint moves, keeping the root bracketed.
                low = mid;
                lowValue = midValue;
            }
            else
            {
                high = mid;
            }
        }

        // After 200 halvings the bracket has long since narrowed below the tolerance, so this is a
        // last resort.
        return Clamp((low + high) / 2);
    }

    private static double Npv(double[] amounts, double[] years, double rate)
    {
        var sum = 0d;
        for (var i = 0; i < amounts.Length; i++)
            sum += amounts[i] / Math.Pow(1 + rate, years[i]);
        return sum;
    }

    private static double NpvDerivative(double[] amounts, double[] years, double rate)
    {
        var sum = 0d;
        for (var i = 0; i < amounts.Length; i++)
            sum += -years[i] * amounts[i] / Math.Pow(1 + rate, years[i] + 1);
        return sum;
    }

    private static double Clamp(double rate) => Math.Clamp(rate, MinRate, MaxRate);
}
