// Stands in for the presence packet types of Coversant.SoapBox.Core.Presence in the Coversant
// SoapBox XMPP library: <presence>, with <show> and <status> when available.
using System;
using System.Xml;
using Coversant.SoapBox.Base;

namespace Coversant.SoapBox.Core.Presence
{
    public class PresencePacket : Packet
    {
        internal PresencePacket(string type = null) : base("presence")
        {
            if (type != null)
                Payload.SetAttribute("type", type);
        }
    }

    public interface IAvailabilityPresence
    {
        AvailableRequest.ShowValuesEnum Show { get; }

        string Status { get; }
    }

    /// <summary>
    /// A presence without a type: the sender is available, in the state Show.
    /// </summary>
    public class AvailableRequest : PresencePacket, IAvailabilityPresence
    {
        public enum ShowValuesEnum
        {
            available,
            chat,
            away,
            xa,
            dnd
        }

        internal AvailableRequest() { }

        public ShowValuesEnum Show { get; internal set; }

        public string Status { get; internal set; }

        public override bool MatchesXML(XmlDocument xml)
        {
            return base.MatchesXML(xml) && !xml.DocumentElement.HasAttribute("type");
        }

        public override void SetProperties(XmlNode properties)
        {
            base.SetProperties(properties);
            ShowValuesEnum show;
            var showElement = Payload["show"];
            Show = showElement != null && Enum.TryParse(showElement.InnerText.Trim(), out show) && Enum.IsDefined(typeof(ShowValuesEnum), show)
                       ? show
                       : ShowValuesEnum.available;
            var status = Payload["status"];
            Status = status == null ? null : status.InnerText;
        }

        public override void GetProperties(XmlNode properties)
        {
            base.GetProperties(properties);
            var root = properties as XmlElement ?? ((XmlDocument)properties).DocumentElement;
            SetChild(root, "show", Show != ShowValuesEnum.available ? Show.ToString() : null);
            SetChild(root, "status", Status);
        }

        private static void SetChild(XmlElement parent, string name, string text)
        {
            var child = parent[name];
            if (child != null)
                parent.RemoveChild(child);
            if (text == null)
                return;
            child = parent.OwnerDocument.CreateElement(name);
            child.InnerText = text;
            parent.AppendChild(child);
        }
    }
}
