namespace TeldaRex.Application.Common;

/// <summary>
/// Pulls the JSON object out of a model reply. Models routinely wrap the object in ```json fences or
/// trailing prose despite "return only JSON" instructions; parsing the raw text then fails with
/// "'`' is an invalid start of a value". Callers should try the raw text first and fall back here
/// only on failure, so well-behaved replies stay byte-for-byte untouched.
/// </summary>
public static class ModelJson
{
    /// <summary>
    /// The first complete <c>{...}</c> object in <paramref name="text"/>. When the model and its cap
    /// ran out of runway before closing the object, the brace never balances — fall back to
    /// everything before the last comma so an otherwise-intact reply still yields its other keys
    /// instead of losing the whole call to a single missing brace on a truncated reply.
    /// </summary>
    public static string? FirstObject(string text)
    {
        // Anything before the first brace, such as a code fence or a lead-in sentence, is skipped;
        // no brace at all means no object.
        var start = text.IndexOf('{');
        if (start < 0) return null;

        var depth = 0;
        var inString = false;
        var escape = false;
        var lastComma = -1;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            // Braces, brackets and commas inside a string value are literal text, so they must not
            // move the depth or the comma mark; an escaped quote does not end the string.
            if (inString)
            {
                if (escape) escape = false;
                else if (c == '\\') escape = true;
                else if (c == '"') inString = false;
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                // Arrays count toward depth too, so a comma inside a nested list is never taken as
                // a top-level cut point.
                case '{' or '[':
                    depth++;
                    break;
                case '}' or ']':
                    // Returns as soon as the outer brace closes, so any trailing prose or a second
                    // object after it is ignored.
                    if (--depth == 0) return text[start..(i + 1)];
                    break;
                // Only commas directly inside the outer object are kept, because cutting there
                // drops just the unfinished last member.
                case ',' when depth == 1:
                    lastComma = i;
                    break;
            }
        }

        // On a truncated reply like {"a":1,"b":2,"c":"tr the result is {"a":1,"b":2}; with no
        // top-level comma nothing is salvageable.
        return lastComma < 0 ? null : text[start..lastComma] + '}';
    }

    /// <summary>
    /// Whether <paramref name="text"/> contains a complete <c>{...}</c> object. Lets a caller decide
    /// before parsing whether a reply is truncated — <see cref="FirstObject"/> can hand back
    /// something for a reply that merely cut off mid-object, so it cannot tell a clean first reply
    /// from a deferred one.
    /// </summary>
    public static bool HasCompleteObject(string text)
    {
        var start = text.IndexOf('{');
        if (start < 0) return false;

        var depth = 0;
        var inString = false;
        var escape = false;
        // The same scan as FirstObject without the comma fallback, so a truncated reply gives
        // false here even when FirstObject would return text.
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (escape) escape = false;
                else if (c == '\\') escape = true;
                else if (c == '"') inString = false;
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '{' or '[':
                    depth++;
                    break;
                case '}' or ']':
                    if (--depth == 0) return true;
                    break;
            }
        }

        return false;
    }
}
