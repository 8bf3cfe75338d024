// Stands in for the static events of Coversant.SoapBox.Core.XMPPSocket in the Coversant SoapBox
// XMPP library: the HTTP traffic of a connection (the HTTPS proxy's CONNECT exchange, and the
// request and status lines of BOSH requests).
using System;

namespace Coversant.SoapBox.Core
{
    public static class XMPPSocket
    {
        public static event Action<string> OnHttpRequest;

        public static event Action<string> OnHttpResponse;

        internal static void RaiseHttpRequest(string text)
        {
            var handler = OnHttpRequest;
            if (handler != null)
                handler(text);
        }

        internal static void RaiseHttpResponse(string text)
        {
            var handler = OnHttpResponse;
            if (handler != null)
                handler(text);
        }
    }
}
