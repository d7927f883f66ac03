namespace TeldaRex.App.Services;

/// <summary>
/// The ready-made questions the assistant offers, one group per section of the app; the panel
/// shows the group of the page the person is on. Each question is one the assistant's tools answer.
/// </summary>
public static class AssistantPrompts
{
    public sealed record Group(string Title, string Icon, IReadOnlyList<string> Routes, IReadOnlyList<string> Prompts);

    public static IEnumerable<Group> All { get; } =
    [
        new("Overview", "home", [""],
            ["What is my net worth?", "How much did I spend this month?", "What bills are due this week?"]),
        new("Spending", "list", ["transactions", "budget"],
            ["Where did my money go last month?", "Which budgets am I over?", "Show my biggest payments this month"]),
        new("Wealth", "gem", ["wealth", "accounts", "investments", "assets", "gold"],
            ["How are my investments doing?", "What are my open lots?", "What is my gold worth today?"]),
        new("Loans", "landmark", ["loans"],
            ["How much do I still owe on my loans?", "What if I prepay 1,00,000 on my home loan?"]),
        new("Insurance", "shield", ["insurance"],
            ["Which policies do I hold?", "When is my next premium due?"]),
        new("Tax", "file-text", ["tax-center"],
            ["What is my tax this year?", "Which regime is cheaper for me?"]),
        new("Goals", "target", ["goals"],
            ["How close am I to my goals?"]),
    ];

    /// <summary>The group for a page's relative path (its first segment), or null where none fits.</summary>
    public static Group? ForRoute(string relativePath)
    {
        var section = relativePath.Split('?', '#')[0].Split('/')[0];
        return All.FirstOrDefault(g => g.Routes.Contains(section, StringComparer.OrdinalIgnoreCase));
    }
}
