// Stands in for Coversant.SoapBox.Core.NotAuthorizedSASLException of the Coversant SoapBox XMPP
// library: the server refused the login and password.
using System;

namespace Coversant.SoapBox.Core
{
    public class NotAuthorizedSASLException : Exception
    {
        internal NotAuthorizedSASLException(string message) : base(message) { }
    }
}
