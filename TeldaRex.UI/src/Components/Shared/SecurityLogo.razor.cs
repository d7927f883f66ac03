using Microsoft.AspNetCore.Components;
using TeldaRex.App.Services;
using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Components.Shared;

/// <summary>
/// A security's mark. The broker's own icon when it supplies one (as a URL); otherwise the icon of
/// the company's site, loaded lazily. Underneath sits a monogram on a tint drawn from the ticker,
/// so a failed image still leaves a mark. Funds and indices show a stack icon instead.
/// </summary>
public partial class SecurityLogo
{
    [Parameter, EditorRequired] public string Symbol { get; set; } = "";
    [Parameter] public SecurityKind Kind { get; set; } = SecurityKind.Equity;
    [Parameter] public double Size { get; set; } = 32;

    /// <summary>The real name, for a tooltip and a cleaner monogram than the bare symbol.</summary>
    [Parameter] public string? Name { get; set; }

    /// <summary>Where the mark came from, when it did.</summary>
    [Parameter] public string? LogoUrl { get; set; }

    // e.g. "RELIANCE.NS" → "RN"; "TCS" → "TC". A two word name takes one letter from each word.
    private string Monogram
    {
        get
        {
            // Words whose first character is not a letter are dropped, so a name of only digits
            // falls back to the ticker.
            var words = (string.IsNullOrWhiteSpace(Name) ? Symbol : Name!)
                .Split([' ', '-', '.'], StringSplitOptions.RemoveEmptyEntries)
                .Where(w => char.IsLetter(w[0])).ToList();
            if (words.Count == 0) return Ticker(Symbol);
            return words.Count == 1 ? Up(words[0], 2) : Up(words[0], 1) + Up(words[1], 1);
        }
    }

    /// <summary>
    /// The tint keys on the upper-cased ticker without its suffix, so "tcs.ns" and "TCS" share a
    /// colour.
    /// </summary>
    private string Tint => Palette.ForCategory(Ticker(Symbol));
    private string? Logo => !string.IsNullOrWhiteSpace(LogoUrl)
        ? LogoUrl
        : (Kind is SecurityKind.MutualFund or SecurityKind.Etf) ? null : Display.SecurityDomain(Symbol) is { } d
            ? $"https://icons.duckduckgo.com/ip3/{d}.ico" : null;

    /// <summary>
    /// Keeps what precedes the first dot; a leading dot (cut 0) keeps the whole string, so ".NS"
    /// stays ".NS".
    /// </summary>
    private static string Ticker(string symbol)
    {
        var s = (symbol ?? "").Trim();
        var cut = s.IndexOf('.');
        return (cut > 0 ? s[..cut] : s).ToUpperInvariant();
    }

    private static string Up(string word, int take) => word[..Math.Min(take, word.Length)].ToUpperInvariant();
}
