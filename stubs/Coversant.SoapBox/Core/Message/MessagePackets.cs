// Stands in for the message packet types of Coversant.SoapBox.Core.Message in the Coversant
// SoapBox XMPP library: <message type="chat|normal|error"> with its <body>.
using System.Collections.Generic;
using System.Xml;
using Coversant.SoapBox.Base;

namespace Coversant.SoapBox.Core.Message
{
    public abstract class AbstractMessagePacket : Packet
    {
        internal AbstractMessagePacket(string type) : base("message")
        {
            if (!string.IsNullOrEmpty(type))
                Payload.SetAttribute("type", type);
        }

        /// <summary>
        /// Same message type; a missing type counts as "normal".
        /// </summary>
        public override bool MatchesXML(XmlDocument xml)
        {
            return base.MatchesXML(xml) && TypeOf(xml.DocumentElement) == TypeOf(Payload);
        }

        private static string TypeOf(XmlElement element)
        {
            var type = element.GetAttribute("type");
            return type.Length == 0 ? "normal" : type;
        }
    }

    public class MessagePacket : AbstractMessagePacket
    {
        /// <param name="type">the message type; empty for a normal message</param>
        public MessagePacket(string type) : base(type) { }

        public string Type
        {
            get { return Payload.GetAttribute("type"); }
        }

        /// <summary>
        /// The text of the body element; reading a message without one throws
        /// KeyNotFoundException.
        /// </summary>
        public string Body
        {
            get
            {
                var body = Payload["body"];
                if (body == null)
                    throw new KeyNotFoundException("The message has no body");
                return body.InnerText;
            }
            set
            {
                var body = Payload["body"];
                if (body == null)
                {
                    body = Payload.OwnerDocument.CreateElement("body");
                    Payload.AppendChild(body);
                }
                body.InnerText = value;
            }
        }
    }

    public class ChatMessagePacket : MessagePacket
    {
        public ChatMessagePacket() : base("chat") { }

        public ChatMessagePacket(JabberID to) : this()
        {
            To = to;
        }
    }

    public class NormalMessagePacket : MessagePacket
    {
        internal NormalMessagePacket() : base("") { }
    }

    public class MessageErrorPacket : AbstractMessagePacket
    {
        internal MessageErrorPacket() : base("error") { }
    }

    public static class MessagePacketExtensions
    {
        /// <summary>
        /// The message element inside the properties a packet reads or writes.
        /// </summary>
        public static XmlElement MessageElement(this AbstractMessagePacket packet, XmlNode properties)
        {
            var element = properties as XmlElement;
            return element != null && element.LocalName == "message" ? element : properties["message"];
        }
    }
}
