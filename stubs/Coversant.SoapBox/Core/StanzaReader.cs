// Part of the stand-in for the Coversant SoapBox XMPP library (its stream parser): reads the
// server's XML stream one stanza at a time. Nodes are taken one by one, so a stanza is handed on
// as soon as its end tag arrives, without waiting for more bytes.
using System.IO;
using System.Xml;
using Coversant.SoapBox.Base;

namespace Coversant.SoapBox.Core
{
    internal sealed class StanzaReader
    {
        private readonly XmlReader _reader;

        public StanzaReader(Stream stream)
        {
            _reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            });
        }

        /// <summary>
        /// Reads up to and including the server's stream:stream start tag.
        /// </summary>
        public void ReadStreamHeader()
        {
            while (_reader.Read())
            {
                if (_reader.NodeType != XmlNodeType.Element)
                    continue;
                if (_reader.LocalName != "stream")
                    throw new StreamException("Expected a stream header, got " + _reader.Name);
                return;
            }
            throw new StreamException("The stream ended before its header");
        }

        /// <summary>
        /// The next stanza in a document of its own; null when the server closed the stream.
        /// </summary>
        public XmlDocument ReadStanza()
        {
            var document = new XmlDocument();
            XmlNode parent = document;
            while (_reader.Read())
            {
                switch (_reader.NodeType)
                {
                    case XmlNodeType.Element:
                        var element = document.CreateElement(_reader.Prefix, _reader.LocalName, _reader.NamespaceURI);
                        var empty = _reader.IsEmptyElement;
                        while (_reader.MoveToNextAttribute())
                        {
                            var attribute = document.CreateAttribute(_reader.Prefix, _reader.LocalName, _reader.NamespaceURI);
                            attribute.Value = _reader.Value;
                            element.Attributes.Append(attribute);
                        }
                        parent.AppendChild(element);
                        if (!empty)
                            parent = element;
                        else if (parent == document)
                            return document;
                        break;
                    case XmlNodeType.EndElement:
                        if (parent == document)
                            return null;
                        parent = parent.ParentNode;
                        if (parent == document)
                            return document;
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        if (parent != document)
                            parent.AppendChild(document.CreateTextNode(_reader.Value));
                        break;
                }
            }
            return null;
        }
    }
}
