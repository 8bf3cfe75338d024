/*
 * Get packet for visitor metadata; it adds nothing to the base query built from the VisitorMeta
 * description.
 */
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.IQ;
using DesktopClient.Model;

namespace DesktopClient.XMPP.IQs
{
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQGetVisitorMeta : IQGetPacket
	{
		public IQGetVisitorMeta() : base(IqQueries.VisitorMeta.GetDescription()) {}
	}
}
