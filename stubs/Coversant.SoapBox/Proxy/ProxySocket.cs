// Stands in for Coversant.Proxy.Client.ProxySocket of the Coversant SoapBox XMPP library: the proxy
// settings of all connections (BoshTransport reads those of the HTTP proxy), and the TCP
// connection itself, through an HTTPS (CONNECT) proxy when UseHttpsProxy is set.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Coversant.SoapBox.Base.Dns;
using Coversant.SoapBox.Core;

namespace Coversant.Proxy.Client
{
    public static class ProxySocket
    {
        /// <summary>
        /// BOSH requests go through the HTTP proxy HttpProxyServer:HttpProxyPort.
        /// </summary>
        public static bool UseHttpProxy { get; set; }

        public static bool UseHttpsProxy { get; set; }

        /// <summary>
        /// base64 of "user:password", sent as Basic proxy authorization when not empty.
        /// </summary>
        public static string HttpProxyCredentials { get; set; }

        public static string HttpProxyServer { get; set; }

        public static int HttpProxyPort { get; set; }

        internal static TcpClient Connect(string host, int port)
        {
            if (!UseHttpsProxy)
                return Open(host, port);

            var client = Open(HttpProxyServer, HttpProxyPort);
            try
            {
                var target = host + ":" + port;
                var request = "CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n";
                var authorization = string.IsNullOrEmpty(HttpProxyCredentials) ? "" : "Proxy-Authorization: Basic " + HttpProxyCredentials + "\r\n";
                XMPPSocket.RaiseHttpRequest(request + (authorization.Length == 0 ? "" : "Proxy-Authorization: Basic ...\r\n"));
                var bytes = Encoding.ASCII.GetBytes(request + authorization + "\r\n");
                var stream = client.GetStream();
                stream.Write(bytes, 0, bytes.Length);

                // The answer is read byte by byte, so nothing after its headers is taken from the
                // XMPP stream that follows.
                var response = new StringBuilder();
                while (!response.ToString().EndsWith("\r\n\r\n"))
                {
                    var b = stream.ReadByte();
                    if (b < 0)
                        throw new IOException("HTTPS proxy " + HttpProxyServer + " closed the connection");
                    response.Append((char)b);
                }
                XMPPSocket.RaiseHttpResponse(response.ToString());

                var status = response.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[0];
                var parts = status.Split(' ');
                if (parts.Length < 2 || parts[1] != "200")
                    throw new IOException("HTTPS proxy " + HttpProxyServer + ":" + HttpProxyPort + " refused " + target + ": " + status);
                return client;
            }
            catch
            {
                client.Close();
                throw;
            }
        }

        private static TcpClient Open(string host, int port)
        {
            Exception last = null;
            foreach (var address in XMPPDnsResolver.Resolve(host))
            {
                var client = new TcpClient(address.AddressFamily);
                try
                {
                    client.Connect(address, port);
                    return client;
                }
                catch (SocketException ex)
                {
                    client.Close();
                    last = ex;
                }
            }
            throw last ?? new IOException("No address for " + host);
        }
    }
}
