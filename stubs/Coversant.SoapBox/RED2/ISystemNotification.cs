// Stands in for Coversant.RED2.Common.Interfaces.ISystemNotification, shipped with the Coversant
// SoapBox XMPP library: a marker for notifications the system raises itself.

namespace Coversant.RED2.Common.Interfaces
{
    public interface ISystemNotification
    {
    }
}
