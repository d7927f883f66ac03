namespace TeldaRex.Application.Insurance;

/// <summary>Points back to the exact source material (document + page) an answer was drawn from.</summary>
public sealed record PageCitation(Guid DocumentId, int PageNumber);
