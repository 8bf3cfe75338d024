/*
 * Notification carrying a co-browse data string, a flag saying whether it is a mouse event, and an
 * optional mouse toggle.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Network
{
    public class Cobrowse : BaseNotification
    {
        [DataMember]
        public bool IsMouseNotification
        {
            get;
            set;
        }

        [DataMember]
        public string Data
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so this field holds three states: true, false or unset.
        /// </summary>
        [DataMember]
        public bool? ToggleMouse
        {
            get;
            set;
        }
    }
}
