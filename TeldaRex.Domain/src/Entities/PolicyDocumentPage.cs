using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

/// <summary>
/// One extracted page, 1-based. Kept per page rather than as one blob so a citation can
/// point at "page 4" and so a chunk never reaches across a page boundary, which would
/// attribute a sentence to the wrong part of the document.
/// </summary>
public class PolicyDocumentPage : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// One row per page; the full text is never stored as a single blob.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public Guid DocumentId { get; set; }
    /// <summary>
    /// 1-based, so the first page is 1.
    /// </summary>
    public int PageNumber { get; set; }
    /// <summary>
    /// Extracted text of this page only.
    /// </summary>
    public required string Text { get; set; }
    public PolicyDocument? Document { get; set; }
}
