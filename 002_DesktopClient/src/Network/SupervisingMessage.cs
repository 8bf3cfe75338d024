/*
 * Text message that also carries the supervisor's login.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Network
{
    public class SupervisingMessage : TextMessage
    {
        [DataMember]
        public string SuperviserLogin { get; set; }
    }
}
