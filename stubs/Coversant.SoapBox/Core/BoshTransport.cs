// Part of the stand-in for the Coversant SoapBox XMPP library: a Session's XML over BOSH
// (XEP-0124, XEP-0206), through ProxySocket's HTTP proxy when UseHttpProxy is set. Every request
// is an HTTP POST of a <body/> with the next rid, carrying the stanzas sent; its answer carries
// stanzas received. A thread keeps one request waiting at the connection manager, so the server
// can send at any time; answers reach the reader in rid order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Coversant.Proxy.Client;
using Coversant.SoapBox.Base;

namespace Coversant.SoapBox.Core
{
    internal sealed class BoshTransport : ITransport
    {
        private const string BoshNamespace = "http://jabber.org/protocol/httpbind";
        private const string XmppAttributes = " xml:lang='en' xmlns:xmpp='urn:xmpp:xbosh'";
        private const int Wait = 60;
        private static readonly object Ended = new object();

        private readonly Uri _uri;
        private readonly bool _pipelined;
        private readonly string _connectionGroup = "BOSH " + Guid.NewGuid().ToString("N");
        private readonly BlockingCollection<object> _received = new BlockingCollection<object>();
        private readonly Dictionary<long, object> _answers = new Dictionary<long, object>();
        private readonly List<HttpWebRequest> _requests = new List<HttpWebRequest>();
        private long _rid;
        private long _nextAnswer;
        private string _sid;
        private int _readTimeout;
        private volatile bool _ended;

        public BoshTransport(Uri uri, bool pipelined)
        {
            _uri = uri;
            _pipelined = pipelined;
            _rid = _nextAnswer = new Random().Next(1, int.MaxValue);
        }

        public int ReadTimeout
        {
            set { _readTimeout = value; }
        }

        /// <summary>
        /// Creates the BOSH session the first time, and restarts the stream after that.
        /// </summary>
        public string OpenStream(string domain)
        {
            string body;
            var to = " to='" + SecurityElement.Escape(domain) + "'";
            if (_sid != null)
            {
                Post(to + " xmpp:restart='true'" + XmppAttributes, "", out body);
                return body;
            }
            var answer = Post(" wait='" + Wait + "' hold='1'" + to + " ver='1.6' xmpp:version='1.0'" + XmppAttributes, "", out body);
            if (answer.GetAttribute("sid").Length == 0)
                throw new StreamException("The BOSH connection manager gave no session: " + answer.OuterXml);
            _sid = answer.GetAttribute("sid");
            new Thread(Poll) { IsBackground = true, Name = "BOSH poll " + _sid }.Start();
            return body;
        }

        public void Write(string xml)
        {
            string body;
            Post("", Qualified(xml), out body);
        }

        public XmlDocument ReadStanza()
        {
            object item;
            if (!_received.TryTake(out item, _readTimeout > 0 ? _readTimeout : Timeout.Infinite))
                throw new IOException("The BOSH connection manager sent nothing within " + _readTimeout + " ms");
            var error = item as Exception;
            if (error != null)
                throw error;
            return item as XmlDocument;
        }

        public void EndStream()
        {
            _ended = true;
            string body;
            Post(" type='terminate'", "", out body);
        }

        public void Close()
        {
            _ended = true;
            lock (_requests)
                foreach (var request in _requests)
                    request.Abort();
            _received.Add(Ended);
        }

        private void Poll()
        {
            try
            {
                string body;
                while (!_ended)
                    Post("", "", out body);
            }
            catch (Exception)
            {
                // The failure reached the reader with the answers.
            }
        }

        /// <summary>
        /// Sends a body with the next rid and hands its answer to the reader; returns the answer.
        /// </summary>
        private XmlElement Post(string attributes, string content, out string body)
        {
            long rid;
            lock (_answers)
                rid = _rid++;
            body = "<body rid='" + rid + "'" + (_sid != null ? " sid='" + SecurityElement.Escape(_sid) + "'" : "") + attributes
                   + " xmlns='" + BoshNamespace + "'" + (content.Length == 0 ? "/>" : ">" + content + "</body>");
            XmlElement answer;
            try
            {
                answer = Request(body);
            }
            catch (Exception ex)
            {
                Deliver(rid, ex);
                throw;
            }
            Deliver(rid, answer);
            return answer;
        }

        private XmlElement Request(string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(_uri);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Timeout = request.ReadWriteTimeout = (Wait + 30) * 1000;
            request.Pipelined = _pipelined;
            // Connections of its own, so the waiting request holds up no other HTTP use of the proxy.
            request.ConnectionGroupName = _connectionGroup;
            request.Proxy = ProxySocket.UseHttpProxy ? new WebProxy(ProxySocket.HttpProxyServer, ProxySocket.HttpProxyPort) : null;
            if (ProxySocket.UseHttpProxy && !string.IsNullOrEmpty(ProxySocket.HttpProxyCredentials))
                request.Headers["Proxy-Authorization"] = "Basic " + ProxySocket.HttpProxyCredentials;
            var bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            lock (_requests)
                _requests.Add(request);
            XMPPSocket.RaiseHttpRequest("POST " + _uri + " HTTP/1.1");
            try
            {
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    XMPPSocket.RaiseHttpResponse("HTTP/" + response.ProtocolVersion + " " + (int)response.StatusCode + " " + response.StatusDescription);
                    var document = new XmlDocument();
                    var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (var reader = XmlReader.Create(response.GetResponseStream(), settings))
                        document.Load(reader);
                    var root = document.DocumentElement;
                    if (root.LocalName != "body" || root.NamespaceURI != BoshNamespace)
                        throw new StreamException("Expected a BOSH body, got " + root.OuterXml);
                    return root;
                }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                    throw;
                XMPPSocket.RaiseHttpResponse("HTTP/" + response.ProtocolVersion + " " + (int)response.StatusCode + " " + response.StatusDescription);
                // The client sets BOSH up as a kind of HTTPS proxy and knows its refusal by this wording.
                if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    throw new IOException("HTTPS proxy " + ProxySocket.HttpProxyServer + ":" + ProxySocket.HttpProxyPort + " refused " + _uri + ": 407 " + response.StatusDescription, ex);
                throw;
            }
            finally
            {
                lock (_requests)
                    _requests.Remove(request);
            }
        }

        /// <summary>
        /// Queues the stanzas of each answer, or its failure, in rid order: two requests may be
        /// answered at once. A terminate ends the stream; with a condition (other than a stream
        /// error that it carries) it is a failure.
        /// </summary>
        private void Deliver(long rid, object answer)
        {
            lock (_answers)
            {
                _answers[rid] = answer;
                while (_answers.TryGetValue(_nextAnswer, out answer))
                {
                    _answers.Remove(_nextAnswer++);
                    var body = answer as XmlElement;
                    if (body == null)
                    {
                        _received.Add(_ended ? Ended : answer);
                        continue;
                    }
                    foreach (var stanza in body.ChildNodes.OfType<XmlElement>())
                    {
                        var document = new XmlDocument();
                        document.AppendChild(document.ImportNode(stanza, true));
                        _received.Add(document);
                    }
                    if (body.GetAttribute("type") != "terminate")
                        continue;
                    var condition = body.GetAttribute("condition");
                    _received.Add(_ended || condition.Length == 0 || condition == "remote-stream-error"
                        ? Ended : new StreamException("The BOSH connection manager ended the session: " + condition));
                    _ended = true;
                }
            }
        }

        /// <summary>
        /// The stanza qualified by jabber:client, as XEP-0206 wants it in a body (over TCP the
        /// stream header declares it).
        /// </summary>
        private static string Qualified(string stanza)
        {
            using (var reader = XmlReader.Create(new StringReader(stanza)))
            {
                reader.MoveToContent();
                if (reader.NamespaceURI.Length > 0)
                    return stanza;
            }
            return stanza.Insert(stanza.IndexOfAny(new[] { ' ', '/', '>' }), " xmlns='jabber:client'");
        }
    }
}
