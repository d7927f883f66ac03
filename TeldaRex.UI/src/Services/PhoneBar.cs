namespace TeldaRex.App.Services;

/// <summary>
/// The choice of what sits in the phone's three bar slots after Home and Menu.
/// </summary>
public static class PhoneBar
{
    /// <summary>The sections the bar shows when nothing has been chosen.</summary>
    public static readonly IReadOnlyList<string> Default = ["transactions", "budget", "tax"];

    /// <summary>How many configurable slots the bar has.</summary>
    public const int SlotCount = 3;

    /// <summary>
    /// Every section the bar may hold, in menu order, with every route its label lights up on.
    /// </summary>
    public static readonly IReadOnlyList<PhonePage> Pages =
    [
        new("transactions", "Transactions", "transactions", "list", ["transactions", "import"]),
        new("budget", "Budget", "budget", "wallet", ["budget"]),
        new("tax", "Tax", "tax-center", "file-text", ["tax-center"]),
        new("wealth", "Wealth", "wealth", "gem", ["wealth", "accounts", "investments", "assets", "gold"]),
        new("goals", "Goals", "goals", "target", ["goals"]),
        new("insurance", "Insurance", "insurance", "shield", ["insurance"]),
        new("loans", "Loans", "loans", "landmark", ["loans"]),
        new("calendar", "Calendar", "calendar", "calendar", ["calendar"]),
        new("notifications", "Notifications", "notifications", "bell", ["notifications"]),
        new("settings", "Settings", "settings", "settings", ["settings"]),
    ];

    /// <summary>
    /// The slots the bar actually shows: the saved choice, trimmed of anything unknown or
    /// duplicated, then topped up with the remaining defaults and finally the rest in menu
    /// order, so the bar always has <see cref="SlotCount"/> places in it.
    /// </summary>
    public static IReadOnlyList<PhonePage> Slots(string? saved)
    {
        // Saved keys come first, then the defaults, then every page. Unknown keys drop out at
        // Find, and DistinctBy keeps the first occurrence. Saved "goals,budget,goals" therefore
        // yields goals, budget, transactions.
        var chosen = (saved ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Concat(Default)
            .Concat(Pages.Select(p => p.Key))
            .Select(Find)
            .OfType<PhonePage>()
            .DistinctBy(p => p.Key)
            .Take(SlotCount)
            .ToList();

        // Pages has more entries than SlotCount, so this always returns exactly three.
        return chosen;
    }

    /// <summary>
    /// Swaps <paramref name="key"/> into <paramref name="slot"/>, returning the section it
    /// displaces to where it was — so neither label is ever lost and nothing is chosen
    /// twice. A slot or page the app does not know leaves the bar as it was rather than
    /// inventing one.
    /// </summary>
    public static IReadOnlyList<PhonePage> With(IReadOnlyList<PhonePage> bar, int slot, string key)
    {
        // An unknown key or an out-of-range slot returns the same instance unchanged.
        var incoming = Find(key);
        if (incoming is null || slot < 0 || slot >= bar.Count)
            return bar;

        var next = bar.ToList();
        // If the incoming page already sits in another slot, that slot gets the displaced page, so
        // the bar never holds a duplicate.
        var taken = next.FindIndex(p => p.Key == key);
        if (taken >= 0)
            next[taken] = next[slot];

        next[slot] = incoming;
        return next;
    }

    /// <summary>Every section not already in the bar, in menu order — what a slot may be given.</summary>
    public static IEnumerable<PhonePage> Others(IReadOnlyList<PhonePage> bar) =>
        Pages.Where(p => bar.All(b => b.Key != p.Key));

    /// <summary>
    /// Comma-joined keys, the format Slots parses back.
    /// </summary>
    public static string Save(IReadOnlyList<PhonePage> bar) => string.Join(",", bar.Select(p => p.Key));

    /// <summary>Whether <paramref name="path"/> is this page, so the section a slot leads to reads as current.</summary>
    public static bool IsOn(PhonePage page, string path) =>
        page.Routes.Contains(path.Split(['?', '#'])[0].Trim('/').Split('/')[0], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key matching is case-sensitive here, unlike IsOn's route matching.
    /// </summary>
    private static PhonePage? Find(string key) => Pages.FirstOrDefault(p => p.Key == key);
}
