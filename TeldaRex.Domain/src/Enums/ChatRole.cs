/*
 * Who wrote a chat message: the user or the assistant.
 */
namespace TeldaRex.Domain.Enums;

public enum ChatRole
{
    User = 0,
    Assistant = 1
}
