/*
 * Two display lengths for a notification: short and long.
 */
namespace Zenmetix.Vision.Model.Notifications;

public enum NotificationDuration
{
    Short,

    Long
}
