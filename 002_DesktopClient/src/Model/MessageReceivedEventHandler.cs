/*
 * Event handler signature taking a sender and MessageReceivedEventArgs.
 */
namespace DesktopClient.Model
{
    public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs e);
}
