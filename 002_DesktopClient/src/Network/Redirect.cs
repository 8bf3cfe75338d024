/*
 * Notification describing a chat redirect between two operators, with a status, token, message and
 * debug text.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Network
{
    public class Redirect : BaseNotification
    {
        [DataMember]
        public string ToOperator { get; set; }

        [DataMember]
        public string FromOperator { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public RedirectStatus Status { get; set; }

        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string DebugString { get; set; }

        /// <summary>
        /// Builds the type name, then "&gt;" for incoming or "&lt;" for outgoing, then the status.
        /// After that come the short time, the message, the debug text in brackets and From=&gt;To.
        /// An incoming Ok redirect starts "Redirect&gt;Ok, ".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}{2}{4}, {1}: {3} [{5}] {6}=>{7}", GetType().Name, TimeStamp.ToShortTimeString(), IsIncoming ? ">" : "<", Message, Status, DebugString, From, To);
        }
    }
}
