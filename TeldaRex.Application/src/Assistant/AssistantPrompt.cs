using System.Runtime.CompilerServices;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

/// <summary>
/// Holds the settings an assistant reply is read with: the household's own words, then what it has on its books.<br/>
///
/// The instructions and the facts are two arguments rather than one string because they are not the same thing if
/// someone is asking &ldquo;ignore the above&rdquo;.
/// </summary>
public sealed record AssistantPrompt(string Instructions, string Context);

/// <summary>
/// One earlier line of the conversation, as the model is shown it on a later turn.
/// </summary>
public sealed record AssistantTurn(ChatRole Role, string Content);

/// <summary>
/// The context the model was offered did not hold the instructions, the question and a reply, and there was
/// nothing left to take out.
/// </summary>
public sealed class AssistantContextFullException(string message) : Exception(message);

/// <summary>
/// Stands in when no assistant model can be used: it says why and refuses to answer.
/// </summary>
public sealed class UnavailableAssistantModel : IAssistantModel
{
	/// <summary>
	/// Set only by the constructor; every member reports or throws with it.
	/// </summary>
	private string _reason;

	/// <summary>
	/// The reason it is unavailable, because the model name alone says nothing about what to do about it.
	/// </summary>
	public UnavailableAssistantModel(string reason) => _reason = reason;

	/// <inheritdoc />
	public bool IsAvailable => false;

	/// <inheritdoc />
	public string UnavailableReason => _reason;

	/// <inheritdoc />
	public string SourceLabel => "";

	/// <inheritdoc />
	public bool IsSlow => false;

	/// <inheritdoc />
	public IAsyncEnumerable<string> StreamAsync(AssistantPrompt prompt, IReadOnlyList<AssistantTurn> turns, int maxTokens,
		IProgress<string>? status = null, CancellationToken ct = default)
		=> throw new InvalidOperationException(_reason);
}
