// Stands in for Coversant.SoapBox.Core.ConnectionOptions of the Coversant SoapBox XMPP library:
// where and how Session.Login connects.
using System;

namespace Coversant.SoapBox.Core
{
    public class ConnectionOptions
    {
        /// <summary>
        /// The domain the stream is opened to and the account belongs to.
        /// </summary>
        public string XMPPDomain { get; set; }

        /// <summary>
        /// The host to connect to; XMPPDomain when empty.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// The TCP port; 5222 when 0.
        /// </summary>
        public int Port { get; set; }

        public bool EnableStartTLS { get; set; }

        public bool RequireStartTLS { get; set; }

        /// <summary>
        /// This stand-in never negotiates stream compression, so only RequireCompression matters:
        /// when set, the login fails.
        /// </summary>
        public bool EnableCompression { get; set; }

        public bool RequireCompression { get; set; }

        /// <summary>
        /// Whether BOSH requests may be pipelined on one HTTP connection.
        /// </summary>
        public bool UseHttpPipelining { get; set; }

        /// <summary>
        /// A BOSH connection manager: when set, the session speaks XMPP over HTTP to it, and
        /// HostName and Port are not used.
        /// </summary>
        public Uri BoshUri { get; set; }

        public void Validate()
        {
            if (string.IsNullOrEmpty(XMPPDomain))
                throw new ArgumentException("XMPPDomain is not set");
            if (Port < 0 || Port > 65535)
                throw new ArgumentException("Port is out of range: " + Port);
            if (RequireStartTLS && !EnableStartTLS)
                throw new ArgumentException("StartTLS is required but not enabled");
            if (RequireCompression && !EnableCompression)
                throw new ArgumentException("Compression is required but not enabled");
        }
    }
}
