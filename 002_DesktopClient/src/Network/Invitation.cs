/*
 * User message tracking whether an invitation was accepted. It also keeps the status text shown
 * for it. Setting Accepted updates that text, and each actual change raises a property-change
 * event.
 */
using System.Runtime.Serialization;
using Coversant.RED2.Common.Interfaces;

namespace DesktopClient.Network
{
    [DataContract]
    public class Invitation : DesktopClient.Network.Notifications.UserMessage
    {
        private bool? _accepted;
        /// <summary>
        /// Starts as the localized waiting text, so a new invitation reads as sent before any
        /// answer arrives.
        /// </summary>
        private string _invitationStateText = GetString.Get("msg_InvitationHasBeenSentWaiting");

        public string InvitationStateText
        {
            get { return _invitationStateText; }
            set
            {
                // Assigning the same text again raises no change event.
                if (value == _invitationStateText)
                {
                    return;
                }

                _invitationStateText = value;
                OnPropertyChanged("InvitationStateText");
            }
        }

        [DataMember]
        public bool? Accepted
        {
            get { return _accepted; }

            // true sets the accepted text and false sets the rejected text. Going back to null
            // leaves the last text in place.
            set
            {
                // Nullable comparison, so null to null also counts as no change and skips both
                // events.
                if (_accepted == value)
                {
                    return;
                }

                _accepted = value;
                OnPropertyChanged("Accepted");

                if (Accepted == true)
                {
                    InvitationStateText = GetString.Get("msg_InvitationHasBeenAccepted");
                }
                else if (Accepted == false)
                {
                    InvitationStateText = GetString.Get("msg_InvitationHasBeenRejected");
                }
            }
        }
    }
}
