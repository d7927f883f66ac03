namespace TeldaRex.Application.Notifications;

/// <summary>
/// Reminder ids that survive the app's being closed.
///
/// The device scheduler persists its own request ids, so the id for a reminder
/// must be derived from its Guid the same way on every run: a non-negative
/// 32-bit FNV-1a hash of the Guid's bytes.
/// </summary>
public static class ReminderCodes
{
    public static int For(Guid id)
    {
        const uint offset = 2166136261, prime = 16777619;

        uint hash = offset;
        foreach (byte b in id.ToByteArray())
        {
            // Each byte is XORed in before the multiply. This byte order is what keeps an id the
            // same from one run to the next.
            hash = (hash ^ b) * prime;
        }

        // Clearing the top bit keeps the id non-negative. For example, 0x80000005 becomes 5.
        return (int)(hash & 0x7fffffff);
    }
}
