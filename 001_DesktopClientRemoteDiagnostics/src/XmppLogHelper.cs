/*
 * Sends XMPP stanza traffic and log entries to the remote diagnostics connection as XmppStanza or
 * Log packets, but only while that connection reports it is connected. Both methods catch and
 * discard every exception, so a failure to log never reaches the caller. Instance is the shared
 * object, and the protected constructor leaves creation to this class and its subclasses.
 */
using System;
using RemoteDiagnostics.Types;

namespace DesktopClient.RemoteDiagnostics
{
    public class XmppLogHelper
    {
        public static readonly XmppLogHelper Instance = new XmppLogHelper();

        protected XmppLogHelper()
        {
            
        }

        public void Log(string stanza, string op)
        {
            try
            {
                if (!RemoteDiagnosticsHelper.Connection.IsConnected)
                    return;
                // Incoming is set only when op equals "RECV" exactly, using a case-sensitive
                // ordinal comparison.
                RemoteDiagnosticsHelper.Connection.SendObject(new XmppData
                {
                    Stanza = stanza,
                    Op = op,
                    Incoming = op == "RECV"
                }, PacketType.XmppStanza);
            }
            catch (Exception) { }
        }

        public void Log(LogItemType logItemType, Exception exception, string source, string message, string description)
        {
            try
            {
                var log = new LogItem { Message = message, Description = description, Category = source, Source = source, Type = logItemType };
                var exceptions = "";
                // Walks the chain from the outermost to the innermost exception, appending each
                // one's fields followed by a separator line. A null exception leaves the text
                // empty.
                for (Exception ex = exception; ex != null; ex = ex.InnerException)
                {
                    exceptions += string.Format("Message:{0}\nStackTrace:{1}\nSource:{2}\nTargetSite:{3}\nData:{4}\n", ex.Message, ex.StackTrace, ex.Source, ex.TargetSite, ex.Data);
                    exceptions += "\n---------------------------------------------------\n";
                }

                log.Exception = exceptions;
                log.Time = DateTime.Now;
                // The item is fully built before this check, so when disconnected it is simply
                // dropped.
                if (!RemoteDiagnosticsHelper.Connection.IsConnected)
                    return;
                RemoteDiagnosticsHelper.Connection.SendObject(log, PacketType.Log);
            }
            catch (Exception) { }
        }

    }
}
