// Part of the stand-in for the Coversant SoapBox XMPP library: a Session's XML stream over one TCP
// connection (made by ProxySocket, so through the HTTPS proxy when set), with STARTTLS.
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;

namespace Coversant.SoapBox.Core
{
    internal sealed class TcpTransport : ITransport
    {
        private readonly TcpClient _client;
        private Stream _stream;
        private StanzaReader _reader;

        public TcpTransport(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public int ReadTimeout
        {
            set { _client.ReceiveTimeout = value; }
        }

        public string OpenStream(string domain)
        {
            var header = "<?xml version='1.0'?><stream:stream to='" + SecurityElement.Escape(domain)
                         + "' version='1.0' xmlns='jabber:client' xmlns:stream='" + Session.StreamsNamespace + "'>";
            Write(header);
            _reader = new StanzaReader(_stream);
            _reader.ReadStreamHeader();
            return header;
        }

        /// <summary>
        /// Goes on over TLS; the stream is then opened again.
        /// </summary>
        public void StartTls(string domain)
        {
            var ssl = new SslStream(_stream, false);
            ssl.AuthenticateAsClient(domain);
            _stream = ssl;
        }

        public void Write(string xml)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        public XmlDocument ReadStanza()
        {
            return _reader.ReadStanza();
        }

        public void EndStream()
        {
            Write("</stream:stream>");
            _client.Client.Shutdown(SocketShutdown.Send);
        }

        public void Close()
        {
            _client.Close();
        }
    }
}
