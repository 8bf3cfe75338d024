/*
 * Base data contract for chat messages that carry text, with change notification on Message and a
 * ToString for diagnostics.
 */
using System;
using System.Runtime.Serialization;
using DesktopClient.Network.Notifications;

namespace DesktopClient.Network.Notifications
{
    [DataContract]
    public class UserMessage : BaseNotification, IUserMessage
    {
        private string _message;
        [DataMember]
        public virtual string Message
        {
            get { return _message; }
            set
            {
                if (value == _message) return;
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        /// <summary>
        /// Placeholders 6 and 7 come first and inside the brackets: the output reads "[in]TypeName,
        /// HH:mm:ss.ffffff: Id[Message], From =&gt; To, OperatorName = name", with "out" for
        /// messages that are not incoming.
        /// </summary>
        public override string ToString()
        {
            return
                String.Format("[{6}]{0}, {1}: {2}[{7}], {3} => {4}, OperatorName = {5}",
                              GetType().Name,
                              TimeStamp.ToString("HH:mm:ss.ffffff"),
                              Id,
                              From,
                              To,
                              OperatorName,
                              this.IsIncoming ? "in" : "out",
                              Message);
        }
    }
}
