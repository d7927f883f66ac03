using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

/// <summary>
/// A chunk of a page with its embedding, so a question can find a passage that shares
/// few words with it.
/// </summary>
public class PolicyDocumentChunk : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// One row per chunk; Start and Length give its place in the page text.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public Guid DocumentId { get; set; }
    public int PageNumber { get; set; }
    /// <summary>
    /// Order within the page, counting from zero.
    /// </summary>
    public int ChunkIndex { get; set; }
    public int Start { get; set; }
    public int Length { get; set; }
    /// <summary>
    /// Stored as raw bytes; its format is set by whatever writes it.
    /// </summary>
    public required byte[] Embedding { get; set; }
    public PolicyDocument? Document { get; set; }
}
