namespace RemoteDiagnostics.Types
{
    /// <summary>
    /// One XMPP stanza as the client sent ("SEND") or received ("RECV") it.
    /// </summary>
    public class XmppData
    {
        public string Stanza { get; set; }
        public string Op { get; set; }
        public bool Incoming { get; set; }
    }
}
