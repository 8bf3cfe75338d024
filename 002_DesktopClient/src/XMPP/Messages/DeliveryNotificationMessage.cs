/*
 * Models an XMPP delivery receipt: a message element holding a "received" child in the receipts
 * namespace, whose id names the acknowledged message. MatchesXML claims packets by that child,
 * SetProperties reads its id into TargetMessageId, and GetProperties appends such a child when the
 * packet is written. Errors in reading or writing are logged and leave the packet partly filled.
 */
using DesktopClient.Model;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.Message;
using System;
using System.Xml;

namespace DesktopClient.XMPP.Messages
{
    [AsynchronousPacket(typeof(NormalMessagePacket))]
    public class DeliveryNotificationMessage : MessagePacket
    {
        #region Constructor/Destructor
        public DeliveryNotificationMessage()
            :
            base("")
        {
        }

        public DeliveryNotificationMessage(Coversant.SoapBox.Base.JabberID toJid)
            : this()
        {
            To = toJid;
        }

        public DeliveryNotificationMessage(Coversant.SoapBox.Base.JabberID toJid, Coversant.SoapBox.Base.JabberID fromJid)
            : this(toJid)
        {
            From = fromJid;
        }

        /// <summary>
        /// Gives the packet factory a blank instance of this class.
        /// </summary>
        public override Coversant.SoapBox.Base.Packet CreateInstance()
        {
            return new DeliveryNotificationMessage();
        }
        #endregion

        #region Properties

        public string TargetMessageId { get; set; }
        #endregion

        #region Methods
        public override bool MatchesXML(XmlDocument XML)
        {
            // An empty document never matches.
            var root = XML.DocumentElement;
            if (root == null) return false;
            // Any message root with a "received" child matches, whatever that child's namespace.
            var message = root["received"];
            return root.Name.Equals("message") && message != null;
        }

       
        #region Overriden Members
        public override void SetProperties(XmlNode properties)
        {
            base.SetProperties(properties);
            try
            {
                // properties is expected to contain the message element, not to be that element
                // itself; when it or the received child is missing, TargetMessageId stays null.
                var messageElement = properties["message"];
                if (messageElement == null)
                    return;
                var targetMsg = messageElement["received"];
                if (targetMsg == null)
                    return;
                // A received element without an id attribute gives an empty string.
                TargetMessageId = targetMsg.GetAttribute("id");
            }
            catch (Exception e)
            {
                ExceptionManager.LogException(e, "DeliveryNotificationMessage", "Cannot initialize DeliveryNotificationMessage");
            }
        }

        public override void GetProperties(XmlNode properties)
        {
            base.GetProperties(properties);
            try
            {
                // The receipt child is added to the element that the base class has just written.
                var message = this.MessageElement(properties);

                var msgstatus = message.OwnerDocument.CreateElement("received", "urn:xmpp:receipts");
                // The element is created in the receipts namespace, and the attribute below
                // declares the same namespace.
                msgstatus.SetAttribute("xmlns", "urn:xmpp:receipts");
                msgstatus.SetAttribute("id", TargetMessageId);
                message.AppendChild(msgstatus);
            }
            catch (Exception e)
            {
                // On failure, the packet keeps what the base class wrote, without the receipt
                // child.
                ExceptionManager.LogException(e, "DeliveryNotificationMessage", "Error in DeliveryNotificationMessage.GetProperties()");
            }
        }
        #endregion
        #endregion
    }
}
