/*
 * Turns the need and want amounts into percentage strings of their sum, for a split bar.
 */
using Microsoft.AspNetCore.Components;

namespace TeldaRex.App.Components.Shared;

public partial class NeedWantBar : ComponentBase
{
    [Parameter] public decimal Need { get; set; }
    [Parameter] public decimal Want { get; set; }

    private decimal Total => Need + Want;

    /// <summary>
    /// Need 2 and Want 1 give "66.7%" here, with invariant culture, but "67%" from Percent, which
    /// uses the current culture. A sum of zero or less gives "0%".
    /// </summary>
    private string Share(decimal part)
        => (Total > 0 ? (double)(part / Total) * 100 : 0)
            .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    private string Percent(decimal part)
        => Total <= 0 ? "0%" : $"{part / Total * 100:0}%";
}
