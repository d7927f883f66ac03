namespace TeldaRex.Domain.Enums;

public enum CategorySource
{
    /// <summary>
    /// The order does not rank the sources; Manual is the user's own edit.
    /// </summary>
    None = 0,
    Rule = 1,       // exact merchant/hash rule
    History = 2,    // past manual categorization of the same merchant
    Ai = 3,         // AI suggestion
    Keyword = 4,    // the built-in catch-all
    Manual = 5      // user edited
}
