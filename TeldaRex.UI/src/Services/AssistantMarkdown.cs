using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TeldaRex.App.Services;

/// <summary>
/// The model's Markdown as HTML for the chat bubble. Everything the model wrote is HTML-encoded
/// first, so raw HTML in a reply shows as text and never reaches the page as markup; only the
/// tags made here (paragraphs, lists, headings, bold, italics, code) are live.
/// </summary>
public static partial class AssistantMarkdown
{
    public static string ToHtml(string markdown)
    {
        var html = new StringBuilder();
        string? list = null;
        foreach (var raw in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            var bullet = Bullet().Match(line);
            var numbered = Numbered().Match(line);
            var kind = bullet.Success ? "ul" : numbered.Success ? "ol" : null;
            if (list != kind && list is not null) html.Append($"</{list}>");
            if (kind is not null && list != kind) html.Append($"<{kind}>");
            list = kind;

            if (kind is not null)
                html.Append("<li>").Append(Inline((bullet.Success ? bullet : numbered).Groups[1].Value)).Append("</li>");
            else if (Heading().Match(line) is { Success: true } h)
                html.Append("<h4>").Append(Inline(h.Groups[1].Value)).Append("</h4>");
            else if (line.Length > 0)
                html.Append("<p>").Append(Inline(line)).Append("</p>");
        }
        if (list is not null) html.Append($"</{list}>");
        return html.ToString();
    }

    private static string Inline(string text)
    {
        var s = WebUtility.HtmlEncode(text);
        s = Code().Replace(s, "<code>$1</code>");
        s = Bold().Replace(s, "<strong>$1</strong>");
        return Italic().Replace(s, "<em>$1</em>");
    }

    [GeneratedRegex(@"^\s*[-*•]\s+(.*)$")] private static partial Regex Bullet();
    [GeneratedRegex(@"^\s*\d+[.)]\s+(.*)$")] private static partial Regex Numbered();
    [GeneratedRegex(@"^#{1,6}\s+(.*)$")] private static partial Regex Heading();
    [GeneratedRegex(@"`([^`]+)`")] private static partial Regex Code();
    [GeneratedRegex(@"\*\*(.+?)\*\*")] private static partial Regex Bold();
    [GeneratedRegex(@"(?<![*\w])\*(?!\s)(.+?)(?<!\s)\*(?![*\w])")] private static partial Regex Italic();
}
