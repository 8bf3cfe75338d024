/*
 * Header styles for a notification: full painted, short painted or empty.
 */
namespace DesktopClient.Network {
    public enum NotifycationHeaderType
    {        
        FullPainted,        
        ShortPainted,        
        Empty
    }
}
