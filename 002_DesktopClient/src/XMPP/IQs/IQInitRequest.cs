/*
 * Get packet for the Initialize query that appends a version child holding the value given to
 * SetVersion.
 */
using System.Xml;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.IQ;
using DesktopClient.Model;

namespace DesktopClient.XMPP.IQs
{
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQInitRequest : IQGetPacket
	{
		private System.Version _version;

		public IQInitRequest() : base(IqQueries.Initialize.GetDescription()) {}

		public void SetVersion(System.Version version)
		{
			_version = version;
		}

		public override void GetProperties(XmlNode properties)
		{
			base.GetProperties(properties);

			// There is no null check here: a missing query element or an unset version throws, so
			// SetVersion must be called first.
			var query = properties["iq"]["query"];
			var version = query.OwnerDocument.CreateElement("version");
			version.InnerText = _version.ToString();
			query.AppendChild(version);
		}
	}
}
