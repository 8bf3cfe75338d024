using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using DesktopClient.RemoteDiagnostics;
using RemoteDiagnostics.Types;
using Xunit;

namespace TalneDor.Tests
{
    public class RemoteDiagnosticsTests
    {
        [Serializable]
        public class Sample
        {
            public string Text;
            public int Number;
        }

        /// <summary>
        /// Reads one packet in the framing the test expects: an Int32 packet type, an Int32 payload
        /// length, then that many bytes of serialized payload.
        /// </summary>
        private static T ReadPacket<T>(BinaryReader reader, PacketType expectedType) where T : class
        {
            Assert.Equal(expectedType, (PacketType)reader.ReadInt32());
            return Serializer2.Deserialize<T>(reader.ReadBytes(reader.ReadInt32()));
        }

        [Fact]
        public void XmppLogHelperSendsOnlyWhileConnected()
        {
            // Port 0 lets the OS choose a free port. The connection learns it through the
            // PortVariable environment variable.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The variable is process-wide, so the finally block puts the earlier value back.
            var previousPort = Environment.GetEnvironmentVariable(RemoteDiagnosticsConnection.PortVariable);
            try
            {
                Environment.SetEnvironmentVariable(RemoteDiagnosticsConnection.PortVariable, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
                // This is logged before Connect, so it must never reach the listener. The first
                // packet read has to be 'sent'.
                XmppLogHelper.Instance.Log("<iq id='before'/>", "SEND");

                RemoteDiagnosticsHelper.Connection.Connect();
                using (var server = listener.AcceptTcpClient())
                using (var reader = new BinaryReader(server.GetStream()))
                {
                    RemoteDiagnosticsHelper.XmppLog.Log("<iq id='sent'/>", "SEND");
                    RemoteDiagnosticsHelper.XmppLog.Log("<presence from='visitor'/>", "RECV");
                    // Both "Message:outer" and "Message:inner" are asserted, so the logged
                    // exception text must include the inner exception.
                    XmppLogHelper.Instance.Log(LogItemType.Error, new InvalidOperationException("outer", new Exception("inner")), "Chat", "Send failed", "details");
                    RemoteDiagnosticsHelper.Connection.Disconnect();
                    // This is logged after Disconnect and must not be sent. Exactly three packets
                    // may arrive.
                    XmppLogHelper.Instance.Log("<iq id='after'/>", "SEND");

                    var sent = ReadPacket<XmppData>(reader, PacketType.XmppStanza);
                    Assert.Equal(new object[] { "<iq id='sent'/>", "SEND", false }, new object[] { sent.Stanza, sent.Op, sent.Incoming });
                    var received = ReadPacket<XmppData>(reader, PacketType.XmppStanza);
                    Assert.Equal(new object[] { "<presence from='visitor'/>", "RECV", true }, new object[] { received.Stanza, received.Op, received.Incoming });
                    var log = ReadPacket<LogItem>(reader, PacketType.Log);
                    Assert.Equal(new object[] { LogItemType.Error, "Chat", "Send failed", "details" }, new object[] { log.Type, log.Source, log.Message, log.Description });
                    Assert.Contains("Message:outer", log.Exception);
                    Assert.Contains("Message:inner", log.Exception);
                    // The stream ends after the third packet only if Disconnect closed the socket
                    // and nothing followed.
                    Assert.Throws<EndOfStreamException>(() => reader.ReadInt32());
                }
                Assert.False(RemoteDiagnosticsHelper.Connection.IsConnected);
            }
            finally
            {
                // This runs even when an assertion fails. On the passing path Disconnect is called
                // a second time.
                RemoteDiagnosticsHelper.Connection.Disconnect();
                Environment.SetEnvironmentVariable(RemoteDiagnosticsConnection.PortVariable, previousPort);
                listener.Stop();
            }
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void Serializer2RoundTripsDataContract(bool json, bool compress)
        {
            var bytes = Serializer2.Serialize(new Sample { Text = "привет", Number = 42 }, json, compress);

            var copy = Serializer2.Deserialize<Sample>(bytes, json: json, decompress: compress);

            Assert.Equal(new object[] { "привет", 42 }, new object[] { copy.Text, copy.Number });
            // An empty byte array deserializes to null rather than throwing.
            Assert.Null(Serializer2.Deserialize(typeof(Sample), new byte[0], json));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Serializer2RoundTripsBinary(bool compress)
        {
            var bytes = Serializer2.SerializeBinary(new Sample { Text = "привет", Number = 42 }, compress);

            var copy = Serializer2.DeserializeBinary<Sample>(bytes, compress);

            Assert.Equal(new object[] { "привет", 42 }, new object[] { copy.Text, copy.Number });
        }

        [Fact]
        public void AccessCodeAcceptsGeneratedCodesOnly()
        {
            var code = AccessCode.Generate();

            Assert.True(AccessCode.Check(" " + code + " "));
            Assert.False(AccessCode.Check(code.Substring(0, 7) + (char)('0' + (code[7] - '0' + 1) % 10)));
        }
    }
}
