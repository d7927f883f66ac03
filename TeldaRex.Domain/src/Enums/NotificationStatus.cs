/*
 * Delivery state of a notification; Pending is 0, the default value.
 */
namespace TeldaRex.Domain.Enums;

public enum NotificationStatus
{
    Pending = 0,
    Delivered = 1,
    Read = 2,
    Dismissed = 3
}
