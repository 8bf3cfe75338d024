// Stands in for Coversant.SoapBox.Core.SessionManager of the Coversant SoapBox XMPP library: the
// client's side of a logged-in Session (sending, presence, closing) and its events for what the
// server sends.
using System;
using Coversant.SoapBox.Base;
using Coversant.SoapBox.Core.IQ;
using Coversant.SoapBox.Core.Message;
using Coversant.SoapBox.Core.Presence;

namespace Coversant.SoapBox.Core
{
    public class SessionManager : IDisposable
    {
        private const int DefaultTimeout = 30000;

        public SessionManager(Session session)
        {
            Session = session;
            LocalUser = session.BoundJid;
            session.PacketReceived += OnPacketReceived;
            session.StreamFailed += OnStreamFailed;
        }

        public Session Session { get; private set; }

        /// <summary>
        /// The address the session is logged in under, as the server bound it unless set.
        /// </summary>
        public JabberID LocalUser { get; set; }

        public event Action<AbstractMessagePacket> IncomingMessage;

        /// <summary>
        /// IQ results that no Send is waiting for.
        /// </summary>
        public event Action<IQPacket> IncomingIQResult;

        public event Action<PresencePacket> IncomingPresence;

        /// <summary>
        /// IQ errors that no Send is waiting for.
        /// </summary>
        public event Action<IQErrorResponse> IncomingIQError;

        /// <summary>
        /// The stream failed (read error, or a stream error from the server).
        /// </summary>
        public event Action<Exception> ConnectionError;

        /// <summary>
        /// The server ended the stream with a conflict: the account logged in elsewhere. The
        /// message is the server's text.
        /// </summary>
        public event Action<Exception> ConflictError;

        /// <summary>
        /// Sends an available presence with the given show value.
        /// </summary>
        public void SetState(AvailableRequest.ShowValuesEnum show)
        {
            SendAndForget(new AvailableRequest { Show = show });
        }

        /// <summary>
        /// Sends an unavailable presence.
        /// </summary>
        public void GoOffline()
        {
            SendAndForget(new PresencePacket("unavailable"));
        }

        public void CloseStream()
        {
            Session.Close();
        }

        /// <summary>
        /// Sends and, for an IQ request, waits for the reply (IQResultResponse or IQErrorResponse)
        /// for 30 s; throws Base.TimeoutException when none came. Returns null for other packets.
        /// </summary>
        public Packet Send(Packet packet)
        {
            return Send(packet, DefaultTimeout);
        }

        /// <param name="timeout">in milliseconds</param>
        public Packet Send(Packet packet, int timeout)
        {
            return Session.Begin(packet, null, timeout).End();
        }

        public void SendAndForget(Packet packet)
        {
            Session.Write(packet);
        }

        /// <summary>
        /// Sends without blocking; callback runs in every case (reply, timeout, failure), and
        /// EndSend then returns the reply or throws.
        /// </summary>
        public IAsyncResult BeginSend(Packet packet, AsyncCallback callback)
        {
            return Session.Begin(packet, callback, DefaultTimeout);
        }

        public Packet EndSend(IAsyncResult result)
        {
            return ((PendingSend)result).End();
        }

        public void Dispose()
        {
            Session.PacketReceived -= OnPacketReceived;
            Session.StreamFailed -= OnStreamFailed;
            Session.Close();
        }

        private void OnPacketReceived(Packet packet)
        {
            if (packet is AbstractMessagePacket)
                Raise(IncomingMessage, (AbstractMessagePacket)packet);
            else if (packet is PresencePacket)
                Raise(IncomingPresence, (PresencePacket)packet);
            else if (packet is IQErrorResponse)
                Raise(IncomingIQError, (IQErrorResponse)packet);
            else if (packet is IQPacket)
                Raise(IncomingIQResult, (IQPacket)packet);
        }

        private void OnStreamFailed(Exception error, bool conflict)
        {
            Raise(conflict ? ConflictError : ConnectionError, error);
        }

        private static void Raise<T>(Action<T> handler, T argument)
        {
            if (handler != null)
                handler(argument);
        }
    }
}
