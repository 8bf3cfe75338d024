// Stands in for the IQ packet types of Coversant.SoapBox.Core.IQ in the Coversant SoapBox XMPP
// library: <iq type="get|set|result|error">, requests carrying <query xmlns="..."/>.
using System.Xml;
using Coversant.SoapBox.Base;

namespace Coversant.SoapBox.Core.IQ
{
    public abstract class IQPacket : Packet
    {
        private readonly string _queryNamespace;

        internal IQPacket(string type, string queryNamespace = null) : base("iq")
        {
            Payload.SetAttribute("type", type);
            _queryNamespace = queryNamespace;
            if (queryNamespace == null)
                return;
            // The namespace is written as an attribute, so the children callers add under the
            // query inherit it on the wire.
            var query = Payload.OwnerDocument.CreateElement("query");
            query.SetAttribute("xmlns", queryNamespace);
            Payload.AppendChild(query);
        }

        internal string Type
        {
            get { return Payload.GetAttribute("type"); }
        }

        /// <summary>
        /// Same IQ type and, for requests with a query, the same query namespace.
        /// </summary>
        public override bool MatchesXML(XmlDocument xml)
        {
            if (!base.MatchesXML(xml) || xml.DocumentElement.GetAttribute("type") != Type)
                return false;
            if (_queryNamespace == null)
                return true;
            var query = xml.DocumentElement["query"];
            return query != null && query.NamespaceURI == _queryNamespace;
        }
    }

    public class IQGetPacket : IQPacket
    {
        public IQGetPacket(string queryNamespace) : base("get", queryNamespace) { }
    }

    public class IQSetPacket : IQPacket
    {
        public IQSetPacket(string queryNamespace) : base("set", queryNamespace) { }
    }

    /// <summary>
    /// Any IQ get; requests of the client are registered under it in the packet factory.
    /// </summary>
    public class GenericIQGetPacket : IQPacket
    {
        internal GenericIQGetPacket() : base("get") { }
    }

    /// <summary>
    /// Any IQ set.
    /// </summary>
    public class GenericIQSetPacket : IQPacket
    {
        internal GenericIQSetPacket() : base("set") { }
    }

    public class IQResultResponse : IQPacket
    {
        internal IQResultResponse() : base("result") { }
    }

    public class IQErrorResponse : IQPacket
    {
        internal IQErrorResponse() : base("error") { }
    }
}
