/*
 * Get packets for the operator list, for message history and for seizing a visitor. The history
 * request carries optional limit and jid attributes. The seize request sends OldOperator as the
 * query text.
 */
using System.Xml;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.IQ;
using DesktopClient.Controls;
using DesktopClient.Model;

namespace DesktopClient.XMPP.IQs
{
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQOperatorListRequest : IQGetPacket
	{
		public IQOperatorListRequest()
			: base(IqQueries.OperatorList.GetDescription()) {}
	}
	
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQMessageHistoryRequest : IQGetPacket
	{
		private int? _limit;
		private string _jid;

		public IQMessageHistoryRequest() : base(IqQueries.MessageHistory.GetDescription()) {}

		public void SetJid(string jid)
		{
			_jid = jid;

			// The jid goes onto Payload immediately and onto the query again in GetProperties. An
			// empty or null jid sets neither.
			if (!string.IsNullOrEmpty(jid))
			{
				Payload.SetAttribute("jid", jid);
			}
		}
		
		public override void GetProperties(XmlNode properties)
		{
			base.GetProperties(properties);

			var query = properties["iq"]["query"];
			if (query == null)
			{
				return;
			}

			if (_limit.HasValue)
			{
				// The invariant culture keeps the number free of locale formatting. The attribute
				// is left out unless SetLimit was called.
				query.SetAttribute("limit", _limit.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
			if (!string.IsNullOrEmpty(_jid))
			{
				query.SetAttribute("jid", _jid);
			}
		}

		public void SetLimit(int limit)
		{
			_limit = limit;
		}
	}
	
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQSeizeVisitor : IQGetPacket
	{
		public IQSeizeVisitor() : base(IqQueries.SeizeVisitor.GetDescription()) {}

		public string OldOperator { get; set; }

		public override void GetProperties(XmlNode properties)
		{
			base.GetProperties(properties);

			var query = properties["iq"]["query"];
			if (query == null)
			{
				return;
			}
			query.InnerText = OldOperator;
		}
	}
}
