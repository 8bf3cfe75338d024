/*
 * Notification that carries a single serialized data string.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Network
{
    public class CommandNotification : BaseNotification
    {
        [DataMember]
        public string Data { get; set; }
    }
}
