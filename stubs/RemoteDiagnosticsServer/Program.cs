// Stand-in for the remote-diagnostics server that support uses to reach an operator's client (it
// can't be had). It listens on 127.0.0.1 and prints every packet that
// DesktopClient.RemoteDiagnostics.RemoteDiagnosticsConnection sends: its type and content.
// Usage: RemoteDiagnosticsServer.exe [port]   (default 9099, the client's default)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DesktopClient.RemoteDiagnostics;
using RemoteDiagnostics.Types;

namespace RemoteDiagnosticsServer
{
    public static class Program
    {
        private static readonly object ConsoleLock = new object();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : RemoteDiagnosticsConnection.DefaultPort;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Remote diagnostics stand-in listening on 127.0.0.1:{0}", port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Receive(client)) { IsBackground = true }.Start();
            }
        }

        private static void Receive(TcpClient client)
        {
            var remote = client.Client.RemoteEndPoint;
            Print("Connected: " + remote);
            try
            {
                using (client)
                using (var reader = new BinaryReader(client.GetStream()))
                {
                    while (true)
                    {
                        var type = (PacketType)reader.ReadInt32();
                        var payload = reader.ReadBytes(reader.ReadInt32());
                        Print(Describe(type, payload));
                    }
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
            Print("Disconnected: " + remote);
        }

        private static string Describe(PacketType type, byte[] payload)
        {
            switch (type)
            {
                case PacketType.XmppStanza:
                    var data = Serializer2.Deserialize<XmppData>(payload);
                    return string.Format("{0} {1} Incoming={2}\n{3}", type, data.Op, data.Incoming, data.Stanza);
                case PacketType.Log:
                    var log = Serializer2.Deserialize<LogItem>(payload);
                    return string.Format("{0} {1} {2:o} [{3}] {4}\n{5}\n{6}", type, log.Type, log.Time, log.Source, log.Message, log.Description, log.Exception);
                default:
                    return string.Format("{0}: {1} bytes", type, payload.Length);
            }
        }

        private static void Print(string text)
        {
            lock (ConsoleLock)
                Console.WriteLine(text);
        }
    }
}
