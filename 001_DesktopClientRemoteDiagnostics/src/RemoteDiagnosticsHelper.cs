namespace DesktopClient.RemoteDiagnostics
{
    public static class RemoteDiagnosticsHelper
    {
        /// <summary>
        /// One connection is shared by the whole process.
        /// </summary>
        public static readonly RemoteDiagnosticsConnection Connection = new RemoteDiagnosticsConnection();

        public static XmppLogHelper XmppLog
        {
            get { return XmppLogHelper.Instance; }
        }
    }
}
