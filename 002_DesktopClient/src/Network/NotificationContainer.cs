/*
 * Wraps any display content as a notification, with a one-shot removal callback and a header
 * visibility that are both excluded from serialization.
 */
using System;
using System.Runtime.Serialization;
using DesktopClient.Network.Notifications;

namespace DesktopClient.Network
{
    public class NotificationContainer : BaseNotification
    {
        [IgnoreDataMember]
        public object Content { get; set; }

        [IgnoreDataMember]
        public Action<NotificationContainer> RemoveAction;
        /// <summary>
        /// Runs the callback once and then clears it, so later calls do nothing.
        /// </summary>
        public void Remove()
        {
            if (RemoveAction == null)
                return;
            RemoveAction(this);
            RemoveAction = null;
        }

        [IgnoreDataMember]
        public System.Windows.Visibility HeaderVisibility { get; set; }
    }
}
