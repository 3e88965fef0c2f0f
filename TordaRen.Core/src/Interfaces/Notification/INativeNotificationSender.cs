/*
 * Sends a notification built from a title and a description.
 */
namespace TordaRen.Core.Interfaces.Notification;

public interface INativeNotificationSender
{
    void Send(string title, string description);
}
