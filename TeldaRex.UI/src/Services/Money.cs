using System.Globalization;

namespace TeldaRex.App.Services;

/// <summary>Indian-rupee formatting, lakh/crore grouping (1,23,45,678.90).</summary>
public static class Money
{
    /// <summary>
    /// en-IN groups lakh and crore, so N0 gives 1,23,45,678 rather than 12,345,678.
    /// </summary>
    private static readonly CultureInfo Inr = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// The sign is written before the rupee symbol by hand, and the magnitude is formatted on its
    /// own, so a negative reads -₹1,500 and not ₹-1,500.
    /// </summary>
    public static string Inr0(decimal value) =>
        (value < 0 ? "-₹" : "₹") + Math.Abs(value).ToString("N0", Inr);

    /// <summary>The same grouping without the rupee sign.</summary>
    public static string Plain0(decimal value) => value.ToString("N0", Inr);

    public static string Inr2(decimal value) =>
        (value < 0 ? "-₹" : "₹") + Math.Abs(value).ToString("N2", Inr);

    /// <summary>Compact form for chart axes and inline KPIs (₹1.23 L, ₹4.5 Cr).</summary>
    public static string Compact(decimal value)
    {
        // Thresholds are 1 crore (10,000,000) and 1 lakh (100,000); 12,345,678 gives ₹1.23 Cr and
        // 450,000 gives ₹4.5 L.
        var abs = Math.Abs(value);
        var sign = value < 0 ? "-" : "";
        return abs >= 10_000_000m ? $"{sign}₹{abs / 10_000_000m:0.##} Cr"
            : abs >= 100_000m ? $"{sign}₹{abs / 100_000m:0.##} L"
            : sign + "₹" + abs.ToString("N0", Inr);
    }

    public static string Signed(decimal value) => (value >= 0 ? "+" : "") + Inr0(value);

    /// <summary>
    /// Uses a true minus sign (U+2212) where Signed uses the hyphen that Inr0 writes.
    /// </summary>
    public static string SignedCompact(decimal value) =>
        (value >= 0 ? "+" : "−") + Compact(Math.Abs(value));

    /// <summary>A foreign-currency amount. INR defers to <see cref="Inr2"/> so the rupee
    /// grouping and sign are unchanged; other codes use their familiar symbol, falling back
    /// to the code itself where there is none.</summary>
    public static string InCurrency(decimal value, string? currency, int decimals = 2)
    {
        // A null, blank or lower-case code counts as rupees, so " inr " and "" both take the en-IN
        // path.
        var code = (currency ?? "INR").Trim().ToUpperInvariant();
        if (code is "INR" or "")
            return decimals == 0 ? Inr0(value) : Inr2(value);

        // Foreign amounts use invariant western grouping, so 1234567 USD shows $1,234,567.00.
        var amount = value.ToString("N" + decimals, CultureInfo.InvariantCulture);
        return Symbols.TryGetValue(code, out var symbol) ? symbol + amount : code + " " + amount;
    }

    /// <summary>Whether a currency code names something other than rupees.</summary>
    public static bool IsForeign(string? currency) =>
        !string.IsNullOrWhiteSpace(currency) && !currency.Trim().Equals("INR", StringComparison.OrdinalIgnoreCase);

    private static readonly Dictionary<string, string> Symbols = new(StringComparer.OrdinalIgnoreCase)
    {
        ["USD"] = "$",
        ["EUR"] = "€",
        ["GBP"] = "£",
        ["JPY"] = "¥",
        ["AUD"] = "A$",
        ["CAD"] = "C$",
        ["SGD"] = "S$",
        ["CHF"] = "CHF ",
        ["HKD"] = "HK$",
    };
}
