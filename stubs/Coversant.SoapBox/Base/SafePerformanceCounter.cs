// Stands in for Coversant.SoapBox.Base.SafePerformanceCounter of the Coversant SoapBox XMPP library.
// This stand-in keeps no Windows performance counters; only the switch the client sets is kept.

namespace Coversant.SoapBox.Base
{
    public static class SafePerformanceCounter
    {
        public static bool PerformanceCountersEnabled { get; set; }
    }
}
