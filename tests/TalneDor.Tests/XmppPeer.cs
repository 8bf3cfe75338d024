using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Coversant.SoapBox.Core;

namespace TalneDor.Tests
{
    /// <summary>
    /// A minimal XMPP server on 127.0.0.1 for the network tests, one client at a time: stream
    /// header and features, SASL PLAIN against Password, resource binding and session, the
    /// client's own available presence sent back while EchoPresence is on, IQ requests answered by
    /// the reply the test gives for their query namespace (none when it gives none), and stanzas
    /// pushed on demand; optionally first an HTTPS proxy to itself. The 'to' domain of the
    /// client's stream header is ignored.
    /// </summary>
    public sealed class XmppPeer : IDisposable
    {
        public static readonly TimeSpan SafetyTimeout = TimeSpan.FromSeconds(60);
        private const string Domain = "xmpp.livechat.example";

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<XmlElement> _received = new List<XmlElement>();
        private readonly object _writeLock = new object();
        private Stream _stream;
        private TcpClient _client;

        public XmppPeer()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "XmppPeer" }.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public string Password = "secret";

        public volatile bool EchoPresence = true;

        /// <summary>
        /// When set, the peer is first an HTTPS proxy that answers CONNECT with this status (e.g.
        /// "200 Connection established") and, on 200, goes on as the XMPP server.
        /// </summary>
        public volatile string ProxyAnswer;

        public string ProxyRequest { get; private set; }

        /// <summary>
        /// The full address bound to the client.
        /// </summary>
        public string Jid { get; private set; }

        /// <summary>
        /// The children of the result for an IQ request with this query namespace; null sends no
        /// reply.
        /// </summary>
        public readonly ConcurrentDictionary<string, Func<XmlElement, string>> Replies = new ConcurrentDictionary<string, Func<XmlElement, string>>();

        /// <summary>
        /// The first stanza the client sent (after logging in) that matches; fails the test after
        /// SafetyTimeout.
        /// </summary>
        public XmlElement WaitFor(Func<XmlElement, bool> match, string what)
        {
            var deadline = DateTime.UtcNow + SafetyTimeout;
            lock (_received)
            {
                while (true)
                {
                    var found = _received.FirstOrDefault(match);
                    if (found != null)
                        return found;
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("The client sent no " + what);
                    Monitor.Wait(_received, left);
                }
            }
        }

        public void Push(string stanza)
        {
            Write(stanza);
        }

        /// <summary>
        /// Drops the client's connection without a word, as a broken network does.
        /// </summary>
        public void Drop()
        {
            _client.Close();
        }

        public void Dispose()
        {
            _listener.Stop();
            if (_client != null)
                _client.Close();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "XmppPeer client" }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            try
            {
                if (ProxyAnswer != null && !ReadProxyRequest(stream))
                    return;
                var reader = OpenStream(stream, "<mechanisms xmlns='urn:ietf:params:xml:ns:xmpp-sasl'><mechanism>PLAIN</mechanism></mechanisms>");
                var auth = reader.ReadStanza();
                var parts = Encoding.UTF8.GetString(Convert.FromBase64String(auth.InnerText)).Split('\0');
                if (parts[2] != Password)
                {
                    Write(stream, "<failure xmlns='urn:ietf:params:xml:ns:xmpp-sasl'><not-authorized/></failure></stream:stream>");
                    return;
                }
                Write(stream, "<success xmlns='urn:ietf:params:xml:ns:xmpp-sasl'/>");
                reader = OpenStream(stream, "<bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'/><session xmlns='urn:ietf:params:xml:ns:xmpp-session'/>");
                _client = client;
                _stream = stream;
                XmlDocument stanza;
                while ((stanza = reader.ReadStanza()) != null)
                    Answer(stanza.DocumentElement, parts[1]);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (XmlException) { }
            catch (Coversant.SoapBox.Base.StreamException) { }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// As an HTTPS proxy: reads the CONNECT request and answers ProxyAnswer; true when the
        /// tunnel (to this same peer) is open.
        /// </summary>
        private bool ReadProxyRequest(Stream stream)
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                var b = stream.ReadByte();
                if (b < 0)
                    return false;
                request.Append((char)b);
            }
            ProxyRequest = request.ToString();
            Write(stream, "HTTP/1.1 " + ProxyAnswer + "\r\n\r\n");
            return ProxyAnswer.StartsWith("200");
        }

        private void Answer(XmlElement stanza, string user)
        {
            var id = SecurityElement.Escape(stanza.GetAttribute("id"));
            var bind = stanza["bind"];
            if (bind != null)
            {
                Jid = user + "@" + Domain + "/" + bind.InnerText;
                Write("<iq type='result' id='" + id + "'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><jid>" + Jid + "</jid></bind></iq>");
            }
            else if (stanza["session"] != null)
                Write("<iq type='result' id='" + id + "'/>");
            else if (stanza.LocalName == "iq" && stanza["query"] != null)
            {
                Func<XmlElement, string> reply;
                var children = Replies.TryGetValue(stanza["query"].NamespaceURI, out reply) ? reply(stanza) : null;
                if (children != null)
                    Write("<iq type='result' id='" + id + "' to='" + Jid + "'>" + children + "</iq>");
            }
            else if (stanza.LocalName == "presence" && !stanza.HasAttribute("to") && !stanza.HasAttribute("type") && EchoPresence)
                Write("<presence from='" + Jid + "' to='" + Jid + "'>" + stanza.InnerXml + "</presence>");
            lock (_received)
            {
                _received.Add(stanza);
                Monitor.PulseAll(_received);
            }
        }

        /// <summary>
        /// Reads the client's stream header and answers with ours and the features.
        /// </summary>
        private StanzaReader OpenStream(Stream stream, string features)
        {
            var reader = new StanzaReader(stream);
            reader.ReadStreamHeader();
            Write(stream, "<?xml version='1.0'?><stream:stream xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' from='" + Domain
                  + "' id='" + Guid.NewGuid().ToString("N") + "' version='1.0'><stream:features>" + features + "</stream:features>");
            return reader;
        }

        private void Write(string xml)
        {
            Write(_stream, xml);
        }

        private void Write(Stream stream, string xml)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            lock (_writeLock)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }
    }
}
