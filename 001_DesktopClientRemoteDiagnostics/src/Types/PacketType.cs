namespace RemoteDiagnostics.Types
{
    /// <summary>
    /// What a packet sent to the remote-diagnostics server holds: an XmppData or a LogItem.
    /// </summary>
    public enum PacketType
    {
        XmppStanza,
        Log
    }
}
