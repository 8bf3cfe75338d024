/*
 * Holds a supervising packet's body: a command, a visitor id, and notifications kept as one
 * serialized string. Keeping them as a string lets the whole object pass through a single
 * serialization when it is wrapped for sending.
 */
namespace DesktopClient.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Windows;

    using DesktopClient.Logic;
    using DesktopClient.Network;

    [DataContract]
    public class SupervisingData
    {
        [DataMember]
        public SupervisingCommands Command { get; set; }

        [DataMember]
        public string VisitorId { get; set; }

        [DataMember]
        public string NotificationsData { get; set; }

        /// <summary>
        /// This replaces any notifications stored earlier. Subscribe and Unscribe packets never
        /// call it, so their NotificationsData stays null.
        /// </summary>
        public void SetNotifications(IList<BaseNotification> notifications)
        {
            NotificationsData = App.Serialization.SerializeNotifications(notifications);
        }

        /// <summary>
        /// Deserializes NotificationsData on every call, so each call returns new objects rather
        /// than the ones passed to SetNotifications.
        /// </summary>
        public IList<BaseNotification> GetNotifications()
        {
            return App.Serialization.DeserializeNotifications<BaseNotification>(NotificationsData);
        }

        public override string ToString()
        {
            return string.Format("SupervisingData: VisitorId={0} Data={1}", VisitorId, NotificationsData);
        }
    }
}
