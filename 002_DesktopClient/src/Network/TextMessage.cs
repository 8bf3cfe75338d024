/*
 * TextMessage adds a display name, a content type and correction state, with change notification
 * on IsCorrected and OriginalMessage. FirstMessage is a subtype with no members of its own.
 * CorrectionMessage carries the id it corrects and a link to the original message that is not
 * serialized.
 */
using System;
using System.Runtime.Serialization;
using DesktopClient.Network.Notifications;

namespace DesktopClient.Network
{
    public class TextMessage : UserMessage, IDisplayableNotification
    {
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string ContentType { get; set; }
        [DataMember]
        public string CorrectionOf { get; set; }
        private bool _isCorrected;
        [DataMember]
        public bool IsCorrected
        {
            get { return _isCorrected; }
            set
            {
                if (value == _isCorrected) return;
                _isCorrected = value;
                OnPropertyChanged("IsCorrected");
            }
        }
        private string _originalMessage;
        [DataMember]
        public string OriginalMessage
        {
            get { return _originalMessage; }
            set
            {
                if (value == _originalMessage) return;
                _originalMessage = value;
                OnPropertyChanged("OriginalMessage");
            }
        }
    }

    public class FirstMessage : TextMessage
    {
    }

    public class CorrectionMessage : UserMessage
    {
        [IgnoreDataMember]
        public TextMessage Original { get; set; }
        /// <summary>
        /// CorrectionMessage derives from UserMessage, so this is its own property and not
        /// TextMessage.CorrectionOf.
        /// </summary>
        [DataMember]
        public String CorrectionOf { get; set; }
    }
}
