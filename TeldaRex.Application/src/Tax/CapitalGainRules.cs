using System.Text.RegularExpressions;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Tax;

namespace TeldaRex.Application.Tax;

/// <summary>The Indian holding-period rules that put a realised gain in its <see cref="GainClass"/>.</summary>
public static class CapitalGainRules
{
    private static readonly Regex NotEquity = new(@"\b(debt|liquid|gilt|bonds?|money market|overnight|duration|credit risk|corporate|psu|sdl|gold|silver|fof|fund of funds?)\b", RegexOptions.IgnoreCase);
    private static readonly Regex Equity = new(@"\b(equity|elss|tax saver|nifty|sensex|index|bluechip|(large|mid|small|multi|flexi) ?cap|focused|value|contra|arbitrage|balanced advantage|aggressive hybrid)\b", RegexOptions.IgnoreCase);

    /// <summary>Whether a fund's name says it is equity-oriented; a debt, gold or fund-of-funds word says it is not.</summary>
    public static bool LooksEquityOriented(string name) => !NotEquity.IsMatch(name) && Equity.IsMatch(name);

    /// <summary>
    /// Listed rupee equity and equity-oriented funds are long-term after 12 months (111A / 112A). A non-equity fund
    /// bought from 1 April 2023 is always at the slab rate (50AA). Anything else — foreign, gold, bonds, unlisted —
    /// is long-term after 24 months (112), and at the slab rate before.
    /// </summary>
    public static GainClass Classify(SecurityKind kind, string currency, bool equity, DateOnly acquired, DateOnly sold)
    {
        var rupee = string.IsNullOrWhiteSpace(currency) || currency.Equals("INR", StringComparison.OrdinalIgnoreCase);
        if (equity && rupee && kind is not (SecurityKind.Bond or SecurityKind.Gold or SecurityKind.Silver))
            return sold > acquired.AddMonths(12) ? GainClass.EquityLong : GainClass.EquityShort;
        if (kind is SecurityKind.MutualFund or SecurityKind.Etf && !equity && acquired >= new DateOnly(2023, 4, 1))
            return GainClass.Slab;
        return sold > acquired.AddMonths(24) ? GainClass.OtherLong : GainClass.Slab;
    }
}
