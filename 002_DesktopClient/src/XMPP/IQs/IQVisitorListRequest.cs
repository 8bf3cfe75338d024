/*
 * Get packets for the full visitor list and for a diff against a revision. The diff request
 * appends a revision element, which holds "0" unless SetRevision changed it. It also adds a
 * compress attribute when Compress was given a non-empty value. Both setters only store values,
 * which take effect when GetProperties builds the XML.
 */
using System.Xml;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.IQ;
using DesktopClient.Model;

namespace DesktopClient.XMPP.IQs
{
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQVisitorListRequest : IQGetPacket
	{
		public IQVisitorListRequest() : base(IqQueries.VisitorList.GetDescription()) {}
	}
	
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQVisitorListDiffRequest : IQGetPacket
	{
		private string _compress;
		private string _revision = "0";

		public IQVisitorListDiffRequest() : base(IqQueries.VisitorListDiff.GetDescription()) {}

		public void SetRevision(string revision)
		{
			_revision = revision;
		}

		public override void GetProperties(XmlNode properties)
		{
			base.GetProperties(properties);

			var query = properties["iq"]["query"];
			var revision = query.OwnerDocument.CreateElement("revision");
			if(!string.IsNullOrEmpty(_compress))
			{
				query.SetAttribute("compress", _compress);
			}
			revision.InnerText = _revision;
			query.AppendChild(revision);
		}

		public void Compress(string value)
		{
			_compress = value;
		}
	}
}
