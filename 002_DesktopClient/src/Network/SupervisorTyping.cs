/*
 * Notification that says whether a supervisor is typing and carries the message text. Message
 * raises a property change only when the new text differs under ordinal string equality, so null
 * to null or an identical text raises nothing.
 */
namespace DesktopClient.Network
{
    using System.Runtime.Serialization;

    public class SupervisorTyping : BaseNotification
    {
        private string _message;

        [DataMember]
        public bool IsTyping { get; set; }

        [DataMember]
        public string Message
        {
            get
            {
                return _message;
            }

            set
            {
                if (_message == value)
                {
                    return;
                }

                _message = value;
                OnPropertyChanged("Message");
            }
        }
    }
}
