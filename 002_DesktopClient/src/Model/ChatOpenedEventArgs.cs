/*
 * Wraps one Chat as event data; the constructor stores it, and the property can still be
 * reassigned later.
 */
namespace DesktopClient.Model
{
    public class ChatOpenedEventArgs : System.EventArgs
    {
        public ChatOpenedEventArgs(Chat chat) 
        { 
            Chat = chat;
        }
        
        public Chat Chat { get; set; }
    }
}
