/*
 * Event handler signature with no arguments and no return value.
 */
namespace DesktopClient.XMPP
{
    public delegate void EmptyEventHandler();
}
