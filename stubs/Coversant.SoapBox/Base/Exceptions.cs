// Stands in for the exception types of Coversant.SoapBox.Base in the Coversant SoapBox XMPP library.
using System;

namespace Coversant.SoapBox.Base
{
    /// <summary>
    /// No answer came to a request in time. A type of its own, apart from System.TimeoutException.
    /// </summary>
    public class TimeoutException : Exception
    {
        internal TimeoutException(string message) : base(message) { }
    }

    /// <summary>
    /// The server answered a request with an error stanza.
    /// </summary>
    public class PacketException : Exception
    {
        internal PacketException(string message) : base(message) { }
    }

    /// <summary>
    /// The XML stream failed: a stream error, an unexpected element, or a closed stream.
    /// </summary>
    public class StreamException : Exception
    {
        internal StreamException(string message) : base(message) { }
    }
}
