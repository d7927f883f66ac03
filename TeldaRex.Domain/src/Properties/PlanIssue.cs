/*
 * One validation finding; IsError false marks a warning, not an error.
 */
namespace TeldaRex.Domain.Properties;

public sealed record PlanIssue(string Code, string Message, int? RowOrder = null, bool IsError = true);
