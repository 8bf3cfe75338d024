// Part of the stand-in for the Coversant SoapBox XMPP library: the way a Session's XML travels,
// over TCP (TcpTransport) or BOSH (BoshTransport); the Session does the rest the same way on both.
using System.Xml;

namespace Coversant.SoapBox.Core
{
    internal interface ITransport
    {
        /// <summary>
        /// How long a read may wait, in ms; 0 for no limit.
        /// </summary>
        int ReadTimeout { set; }

        /// <summary>
        /// Opens the stream, or opens it again after STARTTLS or SASL; the server's features are
        /// the next stanza read. Returns what was sent, for OnXMLSent.
        /// </summary>
        string OpenStream(string domain);

        void Write(string xml);

        /// <summary>
        /// The next stanza in a document of its own; null when the server ended the stream.
        /// </summary>
        XmlDocument ReadStanza();

        /// <summary>
        /// Tells the server that this side ends the stream.
        /// </summary>
        void EndStream();

        /// <summary>
        /// Drops the connection; a waiting read ends.
        /// </summary>
        void Close();
    }
}
