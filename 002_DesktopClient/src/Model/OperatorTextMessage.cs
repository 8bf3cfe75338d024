/*
 * Defines serializable operator notifications: a base holding sender, recipient and local creation
 * time, and a subclass adding message text.
 */
using System;
using System.Runtime.Serialization;

namespace DesktopClient.Model
{
    [DataContract]
    public class OperatorBaseNotification
    {
        public OperatorBaseNotification()
        {
            Timestamp = DateTime.Now;
        }

        [DataMember]
        public string From { get; set; }

        [DataMember]
        public string To { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Compared on every read against the current operator's login; it is not a data member, so
        /// it is not serialized.
        /// </summary>
        public bool IsIncoming { get { return To == App.Operators.CurrentOperator.Login; } }
    }

    [DataContract]
    public class OperatorTextMessage : OperatorBaseNotification
    {
        [DataMember]
        public string Message { get; set; }
    }
}
