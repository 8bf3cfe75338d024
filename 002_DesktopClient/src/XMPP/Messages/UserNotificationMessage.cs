/*
 * Models a message packet whose "notification" child holds Base64-encoded UTF-8 text. MatchesXML
 * claims any message root with that child, and SetProperties decodes the child's text into Data,
 * logging any decoding error.
 */
using DesktopClient.Model;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Core.Message;
using Coversant.SoapBox.Core;
using System;
using System.Xml;

namespace DesktopClient.XMPP.Messages
{
    [AsynchronousPacket(typeof(NormalMessagePacket))]
    public class UserNotificationMessage : MessagePacket
    {
        #region Constructor/Destructor
        public UserNotificationMessage()
            :
            base("")
        {
        }

        public UserNotificationMessage(JabberID toJid)
            : this()
        {
            To = toJid;
        }

        public UserNotificationMessage(JabberID toJid, JabberID fromJid)
            : this(toJid)
        {
            From = fromJid;
        }

        public override Packet CreateInstance()
        {
            return new UserNotificationMessage();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Any message root with a "notification" child matches, whatever its namespace.
        /// </summary>
        public override bool MatchesXML(XmlDocument XML)
        {
            var root = XML.DocumentElement;
            if (root == null) return false;
            var message = root["notification"];
            return root.Name.Equals("message") && message != null;
        }

        /// <summary>
        /// The decoded notification text; it stays null when the child is missing or cannot be
        /// decoded.
        /// </summary>
        public string Data { get; set; }

       
        #region Overriden Members
        public override void SetProperties(XmlNode properties)
        {
            base.SetProperties(properties);
            try
            {
                // properties must contain the message element; without it or the notification
                // child, Data is left unset.
                var messageElement = properties["message"];
                if (messageElement == null)
                    return;
                var notificationMsg = messageElement["notification"];
                if (notificationMsg == null)
                    return;
                var messageText = notificationMsg.InnerText;
                // Convert here is System.Convert. Text that is not valid Base64 throws
                // FormatException, which the catch below logs.
                Data = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(messageText));
            }
            catch (Exception e)
            {
                ExceptionManager.LogException(e, "DeliveryNotificationMessage", "Cannot initialize DeliveryNotificationMessage");
            }
        }
        #endregion
        #endregion
    }
}
