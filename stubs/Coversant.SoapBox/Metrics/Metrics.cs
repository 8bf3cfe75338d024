// Stands in for the coversant.Metrics namespace of the Coversant SoapBox XMPP library. The client
// imports the namespace but uses nothing from it, so it holds no public type.

namespace coversant.Metrics
{
    internal static class Metrics
    {
    }
}
