// Stands in for Coversant.SoapBox.Core.Session of the Coversant SoapBox XMPP library: one XMPP
// client stream over TCP or BOSH (an ITransport). Login opens the stream (STARTTLS when offered
// over TCP, SASL PLAIN, resource binding, session); then one thread reads stanzas, answers waiting
// requests by id, and hands the rest in order to a second thread that raises them, so a handler
// may wait for a reply.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Coversant.Proxy.Client;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Core.IQ;
using Coversant.SoapBox.Core.Presence;

namespace Coversant.SoapBox.Core
{
    public class Session
    {
        internal const string StreamsNamespace = "http://etherx.jabber.org/streams";
        private const int LoginTimeout = 30000;
        private static long _lastSocketId;

        private readonly object _writeLock = new object();
        private readonly Dictionary<string, PendingSend> _pending = new Dictionary<string, PendingSend>();
        private readonly List<KeyValuePair<Type, Action<Packet>>> _handlers = new List<KeyValuePair<Type, Action<Packet>>>();
        private readonly BlockingCollection<Action> _dispatch = new BlockingCollection<Action>();
        private ITransport _transport;
        private Thread _readThread;
        private long _socketId;
        private volatile bool _closed;
        private volatile bool _connected;

        public Session()
        {
            MessageFactory = new PacketFactory();
        }

        /// <summary>
        /// Every stanza written, with the id of the connection.
        /// </summary>
        public event Action<string, long> OnXMLSent;

        /// <summary>
        /// Every stanza read, with the id of the connection.
        /// </summary>
        public event Action<string, long> OnXMLReceived;

        /// <summary>
        /// The stream ended: Success when this side closed it, Unknown otherwise.
        /// </summary>
        public event Action<ConnectionCloseReason> StreamCloseEvent;

        public bool IsConnected
        {
            get { return _connected; }
        }

        public PacketFactory MessageFactory { get; private set; }

        internal JabberID BoundJid { get; private set; }

        internal event Action<Packet> PacketReceived;

        /// <summary>
        /// The stream failed; the flag tells a conflict (the account logged in elsewhere).
        /// </summary>
        internal event Action<Exception, bool> StreamFailed;

        /// <summary>
        /// Connects and logs in; blocks until the session is established. Throws
        /// NotAuthorizedSASLException for a refused login, StreamException and PacketException for
        /// protocol failures, and socket or IO exceptions for connection failures.
        /// </summary>
        /// <param name="sendPresence">send an initial presence once logged in</param>
        public static void Login(Session session, string userName, string password, ConnectionOptions options, string resource, bool sendPresence)
        {
            options.Validate();
            if (options.RequireCompression)
                throw new StreamException("Stream compression is required but not available");

            if (options.BoshUri != null)
                session._transport = new BoshTransport(options.BoshUri, options.UseHttpPipelining);
            else
            {
                var host = string.IsNullOrEmpty(options.HostName) ? options.XMPPDomain : options.HostName;
                session._transport = new TcpTransport(ProxySocket.Connect(host, options.Port > 0 ? options.Port : 5222));
            }
            try
            {
                session.Open(userName, password, options, resource);
            }
            catch
            {
                session._closed = true;
                session._transport.Close();
                throw;
            }
            if (sendPresence)
                session.Write(new AvailableRequest());
        }

        /// <summary>
        /// Calls handler for every received packet of the type (or a type derived from it).
        /// </summary>
        public void AddHandler(Type packetType, Action<Packet> handler)
        {
            lock (_handlers)
                _handlers.Add(new KeyValuePair<Type, Action<Packet>>(packetType, handler));
        }

        private void Open(string userName, string password, ConnectionOptions options, string resource)
        {
            _socketId = Interlocked.Increment(ref _lastSocketId);
            _transport.ReadTimeout = LoginTimeout;
            var domain = options.XMPPDomain;

            var features = OpenStream(domain);
            var tcp = _transport as TcpTransport;
            if (features["starttls"] != null && options.EnableStartTLS && tcp != null)
            {
                Write("<starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>");
                Expect(ReadElement(), "proceed");
                tcp.StartTls(domain);
                features = OpenStream(domain);
            }
            else if (options.RequireStartTLS)
                throw new StreamException("The server offers no STARTTLS");

            var mechanisms = features["mechanisms"];
            if (mechanisms == null || mechanisms.ChildNodes.Cast<XmlNode>().All(m => m.InnerText != "PLAIN"))
                throw new StreamException("The server offers no SASL PLAIN login");
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + userName + "\0" + password));
            const string auth = "<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>{0}</auth>";
            Write(string.Format(auth, credentials), string.Format(auth, "..."));
            var answer = ReadElement();
            if (answer.LocalName == "failure")
                throw new NotAuthorizedSASLException("Login refused: " + (answer.FirstChild != null ? answer.FirstChild.LocalName : answer.OuterXml));
            Expect(answer, "success");

            features = OpenStream(domain);
            var bound = Request("<iq type='set' id='bind_1'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><resource>"
                                + SecurityElement.Escape(resource) + "</resource></bind></iq>", "bind_1");
            var jid = bound["bind"] != null ? bound["bind"]["jid"] : null;
            BoundJid = jid != null ? new JabberID(jid.InnerText) : new JabberID(userName, domain, resource);

            var sessionFeature = features["session"];
            if (sessionFeature != null && sessionFeature["optional"] == null)
                Request("<iq type='set' id='session_1'><session xmlns='urn:ietf:params:xml:ns:xmpp-session'/></iq>", "session_1");

            _transport.ReadTimeout = 0;
            _connected = true;
            _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "XMPP read " + _socketId };
            _readThread.Start();
            new Thread(DispatchLoop) { IsBackground = true, Name = "XMPP dispatch " + _socketId }.Start();
        }

        /// <summary>
        /// Opens the stream and returns the server's stream features.
        /// </summary>
        private XmlElement OpenStream(string domain)
        {
            Raise(OnXMLSent, _transport.OpenStream(domain));
            var features = ReadElement();
            Expect(features, "features");
            return features;
        }

        private XmlElement Request(string xml, string id)
        {
            Write(xml);
            var answer = ReadElement();
            Expect(answer, "iq");
            if (answer.GetAttribute("id") != id || answer.GetAttribute("type") != "result")
                throw new PacketException("The server refused " + xml + ": " + answer.OuterXml);
            return answer;
        }

        private XmlElement ReadElement()
        {
            var document = _transport.ReadStanza();
            if (document == null)
                throw new StreamException("The server closed the stream");
            Raise(OnXMLReceived, document.DocumentElement.OuterXml);
            var error = StreamError(document.DocumentElement);
            if (error != null)
                throw error;
            return document.DocumentElement;
        }

        private static void Expect(XmlElement element, string name)
        {
            if (element.LocalName != name)
                throw new StreamException("Expected " + name + ", got " + element.OuterXml);
        }

        /// <summary>
        /// A stream:error as an exception whose message is the server's text, or else the
        /// condition; null for any other element.
        /// </summary>
        private static StreamException StreamError(XmlElement element)
        {
            if (element.LocalName != "error" || element.NamespaceURI != StreamsNamespace)
                return null;
            var text = element["text"];
            var condition = element.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName != "text");
            return new StreamException(text != null ? text.InnerText : condition != null ? condition.LocalName : "stream error");
        }

        internal void Write(Packet packet)
        {
            Write(packet.GetXML());
        }

        private void Write(string xml, string logged = null)
        {
            lock (_writeLock)
            {
                if (_closed || _transport == null)
                    throw new StreamException("The stream is not connected");
                _transport.Write(xml);
            }
            Raise(OnXMLSent, logged ?? xml);
        }

        /// <summary>
        /// Sends a packet. An IQ get or set completes when the reply with its id arrives, or with
        /// a TimeoutException after timeout ms; anything else completes once written. Failures
        /// complete it too, so the callback always runs.
        /// </summary>
        internal PendingSend Begin(Packet packet, AsyncCallback callback, int timeout)
        {
            var pending = new PendingSend(callback);
            var iq = packet as IQPacket;
            var waits = iq != null && (iq.Type == "get" || iq.Type == "set");
            if (waits)
            {
                if (string.IsNullOrEmpty(packet.ID))
                    packet.ID = Guid.NewGuid().ToString("N");
                var id = packet.ID;
                lock (_pending)
                    _pending[id] = pending;
                pending.StartTimer(timeout, () =>
                {
                    lock (_pending)
                        _pending.Remove(id);
                    pending.Complete(null, new Base.TimeoutException("No answer to request " + id + " within " + timeout + " ms"));
                });
            }
            try
            {
                Write(packet);
                if (!waits)
                    pending.Complete(null, null);
            }
            catch (Exception ex)
            {
                if (waits)
                    lock (_pending)
                        _pending.Remove(packet.ID);
                pending.Complete(null, ex);
            }
            return pending;
        }

        /// <summary>
        /// Ends the stream from this side: closing tag (or BOSH terminate), then the connection
        /// once the server has answered (at most 2 s).
        /// </summary>
        internal void Close()
        {
            lock (_writeLock)
            {
                if (_closed || _transport == null)
                    return;
                _closed = true;
                _connected = false;
                try
                {
                    _transport.EndStream();
                }
                catch (Exception)
                {
                    // The connection is closed below anyway.
                }
            }
            if (_readThread != null && _readThread != Thread.CurrentThread)
                _readThread.Join(2000);
            _transport.Close();
        }

        private void ReadLoop()
        {
            Exception error = null;
            var conflict = false;
            try
            {
                XmlDocument document;
                while ((document = _transport.ReadStanza()) != null)
                {
                    var root = document.DocumentElement;
                    Raise(OnXMLReceived, root.OuterXml);
                    error = StreamError(root);
                    if (error != null)
                    {
                        conflict = root["conflict"] != null;
                        break;
                    }
                    if (!CompletePending(document))
                        _dispatch.Add(() => Dispatch(document));
                }
            }
            catch (Exception ex)
            {
                if (!_closed)
                    error = ex;
            }

            var closedHere = _closed;
            _closed = true;
            _connected = false;
            List<PendingSend> waiting;
            lock (_pending)
            {
                waiting = _pending.Values.ToList();
                _pending.Clear();
            }
            foreach (var pending in waiting)
                pending.Complete(null, new StreamException("The stream was closed"));
            _dispatch.Add(() =>
            {
                if (error != null && StreamFailed != null)
                    StreamFailed(error, conflict);
                var handler = StreamCloseEvent;
                if (handler != null)
                    handler(closedHere ? ConnectionCloseReason.Success : ConnectionCloseReason.Unknown);
            });
            _dispatch.CompleteAdding();
            _transport.Close();
        }

        private bool CompletePending(XmlDocument document)
        {
            var root = document.DocumentElement;
            var type = root.GetAttribute("type");
            if (root.LocalName != "iq" || (type != "result" && type != "error"))
                return false;
            PendingSend pending;
            lock (_pending)
            {
                if (!_pending.TryGetValue(root.GetAttribute("id"), out pending))
                    return false;
                _pending.Remove(root.GetAttribute("id"));
            }
            pending.Complete(MessageFactory.Build(document), null);
            return true;
        }

        private void DispatchLoop()
        {
            foreach (var action in _dispatch.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // A failing handler must not stop the stanzas after it.
                    System.Diagnostics.Trace.TraceError("XMPP handler failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Hands a packet to the handlers added for its type, then to PacketReceived. An IQ
        /// request that no handler takes is answered with service-unavailable.
        /// </summary>
        private void Dispatch(XmlDocument document)
        {
            var packet = MessageFactory.Build(document);
            if (packet == null)
                return;
            List<Action<Packet>> handlers;
            lock (_handlers)
                handlers = _handlers.Where(h => h.Key.IsInstanceOfType(packet)).Select(h => h.Value).ToList();
            foreach (var handler in handlers)
                handler(packet);

            var iq = packet as IQPacket;
            if (iq != null && (iq.Type == "get" || iq.Type == "set"))
            {
                if (handlers.Count == 0 && !_closed)
                    Write(ServiceUnavailable(iq));
                return;
            }
            var received = PacketReceived;
            if (received != null)
                received(packet);
        }

        private static IQErrorResponse ServiceUnavailable(IQPacket request)
        {
            var reply = new IQErrorResponse { ID = request.ID, To = request.From };
            var document = reply.Payload.OwnerDocument;
            var error = document.CreateElement("error");
            error.SetAttribute("type", "cancel");
            var condition = document.CreateElement("service-unavailable");
            condition.SetAttribute("xmlns", "urn:ietf:params:xml:ns:xmpp-stanzas");
            error.AppendChild(condition);
            reply.Payload.AppendChild(error);
            return reply;
        }

        private void Raise(Action<string, long> handler, string xml)
        {
            if (handler == null)
                return;
            try
            {
                handler(xml, _socketId);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("XMPP log handler failed: " + ex);
            }
        }
    }
}
