// Stands in for Coversant.SoapBox.Base.Dns.XMPPDnsResolver of the Coversant SoapBox XMPP library:
// resolves the host to connect to and reports failures through DnsFailed.
using System;
using System.Net;

namespace Coversant.SoapBox.Base.Dns
{
    public static class XMPPDnsResolver
    {
        /// <summary>
        /// Raised when a host name cannot be resolved; the sender is the exception.
        /// </summary>
        public static event EventHandler DnsFailed;

        internal static IPAddress[] Resolve(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
                return new[] { address };
            try
            {
                return System.Net.Dns.GetHostAddresses(host);
            }
            catch (Exception ex)
            {
                var handler = DnsFailed;
                if (handler != null)
                    handler(ex, EventArgs.Empty);
                throw;
            }
        }
    }
}
