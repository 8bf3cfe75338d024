// Stands in for Coversant.SoapBox.Core.ConnectionCloseReason of the Coversant SoapBox XMPP library.

namespace Coversant.SoapBox.Core
{
    public enum ConnectionCloseReason
    {
        Success,
        Unknown,
        InvalidLogin,
        BindFailure,
        DNSError,
        SSLError
    }
}
