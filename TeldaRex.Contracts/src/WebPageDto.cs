/*
 * Immutable record of a page's title and text, flagging truncation, with timestamp.
 */
namespace TeldaRex.Contracts;

public sealed record WebPageDto(
    string Url,
    string Title,
    string Text,
    bool Truncated,
    DateTimeOffset AsOf);
