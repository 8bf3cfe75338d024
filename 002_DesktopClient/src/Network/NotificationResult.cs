/*
 * Declares an empty class with no members.
 */
namespace DesktopClient.Network
{
    public class NotificationResult
    {
    }
}
