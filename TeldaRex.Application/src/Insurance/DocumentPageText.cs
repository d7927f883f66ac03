/*
 * Pairs a page's text with its document id and page number.
 */
namespace TeldaRex.Application.Insurance;

public sealed record DocumentPageText(Guid DocumentId, int PageNumber, string Text);
