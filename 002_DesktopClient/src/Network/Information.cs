/*
 * Notification with a message and a display name that is also marked as displayable, system and
 * user-message content.
 */
using System.Runtime.Serialization;
using Coversant.RED2.Common.Interfaces;
using DesktopClient.Model;

namespace DesktopClient.Network
{
    public class Information : BaseNotification, IDisplayableNotification, ISystemNotification, IUserMessage
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }
}
