/*
 * User message that reports whether the other side is typing.
 */
using System.Runtime.Serialization;
using DesktopClient.Model;

namespace DesktopClient.Network
{
    public class Typing : DesktopClient.Network.Notifications.UserMessage
    {
        [DataMember]
        public bool IsTyping { get; set; }

        [DataMember]
        public override string Message
        {
            // Empty text always reads as "". With the visitor-typing feature disabled, any other
            // text is replaced by a localized placeholder.
            get
            {
                if (string.IsNullOrEmpty(base.Message))
                {
                    return "";
                }

                return !App.Features.VisitorTyping.IsEnabled ? GetString.Get("txt_feature_typing") : base.Message;
            }

            set
            {
                // Compares against the stored base text, not the masked getter, so the real value
                // decides whether anything changed.
                if (base.Message == value)
                {
                    return;
                }

                base.Message = value;
                OnPropertyChanged("Message");
            }
        }
    }
}
