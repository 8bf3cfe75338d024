// Stands in for Coversant.SoapBox.Base.Packet of the Coversant SoapBox XMPP library: the base of
// every stanza. Payload is the stanza's root element; what callers write into it is sent.
using System;
using System.Xml;

namespace Coversant.SoapBox.Base
{
    public abstract class Packet
    {
        protected Packet(string elementName)
        {
            var document = new XmlDocument();
            Payload = document.CreateElement(elementName);
            document.AppendChild(Payload);
            ID = Guid.NewGuid().ToString("N");
        }

        public string ID { get; set; }

        public JabberID To { get; set; }

        public JabberID From { get; set; }

        /// <summary>
        /// The stanza's root element: built by the constructor for outgoing packets, the received
        /// element for incoming ones.
        /// </summary>
        public XmlElement Payload { get; private set; }

        /// <summary>
        /// A new empty packet of this kind, which the packet factory fills with SetProperties.
        /// </summary>
        public virtual Packet CreateInstance()
        {
            return (Packet)Activator.CreateInstance(GetType(), true);
        }

        /// <summary>
        /// Whether a received stanza is of this kind; the base compares the element name.
        /// </summary>
        public virtual bool MatchesXML(XmlDocument xml)
        {
            var root = xml.DocumentElement;
            return root != null && root.LocalName == Payload.LocalName;
        }

        /// <summary>
        /// Reads a received stanza (its document, or its element).
        /// </summary>
        public virtual void SetProperties(XmlNode properties)
        {
            var root = properties as XmlElement ?? ((XmlDocument)properties).DocumentElement;
            Payload = root;
            ID = root.HasAttribute("id") ? root.GetAttribute("id") : null;
            To = ReadJid(root, "to");
            From = ReadJid(root, "from");
        }

        /// <summary>
        /// Writes the stanza into properties: a copy of Payload with id, to and from set.
        /// Overrides add their own parts after calling this.
        /// </summary>
        public virtual void GetProperties(XmlNode properties)
        {
            var document = properties as XmlDocument ?? properties.OwnerDocument;
            var root = (XmlElement)document.ImportNode(Payload, true);
            properties.AppendChild(root);
            if (!string.IsNullOrEmpty(ID))
                root.SetAttribute("id", ID);
            if (To != null)
                root.SetAttribute("to", To.ToString());
            if (From != null)
                root.SetAttribute("from", From.ToString());
        }

        /// <summary>
        /// The stanza as it goes on the wire.
        /// </summary>
        public string GetXML()
        {
            var document = new XmlDocument();
            GetProperties(document);
            return document.DocumentElement.OuterXml;
        }

        public override string ToString()
        {
            try
            {
                return GetXML();
            }
            catch (Exception)
            {
                return GetType().Name + " " + ID;
            }
        }

        private static JabberID ReadJid(XmlElement root, string attribute)
        {
            var value = root.GetAttribute(attribute);
            try
            {
                return string.IsNullOrEmpty(value) ? null : new JabberID(value);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
