/*
 * Notification holding only a public Message field.
 */
namespace DesktopClient.Network
{
    public class UnusedRedirection : BaseNotification
    {
        public string Message;
    }
}
