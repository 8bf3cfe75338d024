using System;
using System.IO;
using System.Net.Sockets;
using RemoteDiagnostics.Types;

namespace DesktopClient.RemoteDiagnostics
{
    /// <summary>
    /// The TCP connection to the remote-diagnostics server, through which support sees what the
    /// client does. Each packet is the PacketType as an Int32, the payload length as an Int32
    /// (both little-endian) and the payload: the object as Serializer2 writes it (gzipped
    /// DataContract XML). The server is set by the environment variables
    /// TALNEDOR_REMOTE_DIAGNOSTICS_HOST (default 127.0.0.1) and TALNEDOR_REMOTE_DIAGNOSTICS_PORT
    /// (default 9099), read on each Connect.
    /// </summary>
    public class RemoteDiagnosticsConnection
    {
        public const string HostVariable = "TALNEDOR_REMOTE_DIAGNOSTICS_HOST";
        public const string PortVariable = "TALNEDOR_REMOTE_DIAGNOSTICS_PORT";
        public const int DefaultPort = 9099;

        private readonly object _sync = new object();
        private TcpClient _client;
        private BinaryWriter _writer;

        public bool IsConnected
        {
            get
            {
                lock (_sync)
                    return _client != null && _client.Connected;
            }
        }

        /// <summary>
        /// Does nothing when already connected. Throws SocketException when the server can't be
        /// reached.
        /// </summary>
        public void Connect()
        {
            lock (_sync)
            {
                if (IsConnected)
                    return;
                Disconnect();

                var host = Environment.GetEnvironmentVariable(HostVariable);
                if (string.IsNullOrWhiteSpace(host))
                    host = "127.0.0.1";
                int port;
                if (!int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out port))
                    port = DefaultPort;

                var client = new TcpClient();
                client.Connect(host, port);
                _client = client;
                _writer = new BinaryWriter(client.GetStream());
            }
        }

        public void Disconnect()
        {
            lock (_sync)
            {
                if (_client == null)
                    return;
                _client.Close();
                _client = null;
                _writer = null;
            }
        }

        /// <summary>
        /// A failed write closes the connection and rethrows.
        /// </summary>
        public void SendObject(object obj, PacketType type)
        {
            var payload = Serializer2.Serialize(obj.GetType(), obj);
            lock (_sync)
            {
                if (_writer == null)
                    throw new InvalidOperationException("Remote diagnostics are not connected");
                try
                {
                    _writer.Write((int)type);
                    _writer.Write(payload.Length);
                    _writer.Write(payload);
                    _writer.Flush();
                }
                catch (IOException)
                {
                    Disconnect();
                    throw;
                }
            }
        }
    }
}
