/*
 * Set packet for visitor metadata that appends a data element containing the string given to
 * SetData. The query element must exist because it is used without a null check.
 */
using System.Xml;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.IQ;
using DesktopClient.Model;

namespace DesktopClient.XMPP.IQs
{
	[AsynchronousPacket(typeof(GenericIQSetPacket))]
	public sealed class IQSetVisitorMeta : IQSetPacket
	{
		private string _data;

		public IQSetVisitorMeta() : base(IqQueries.VisitorMeta.GetDescription()) {}

		public void SetData(string data)
		{
			_data = data;
		}

		public override void GetProperties(XmlNode properties)
		{
			base.GetProperties(properties);

			var query = properties["iq"]["query"];
			var data = query.OwnerDocument.CreateElement("data");
			data.InnerText = _data;
			query.AppendChild(data);
		}
	}
}
