/*
 * Two IQ packets for quick responses share one query description. The get packet puts an operator
 * name in the query text, and the set packet serialises saved responses and deleted ids. Both take
 * their data through setter methods that must be called before GetProperties builds the XML. Both
 * leave the query untouched when the base class produced no query element.
 */
using System.Linq;
using System.Xml;
using Coversant.SoapBox.Core;
using Coversant.SoapBox.Core.IQ;
using DesktopClient.Model;

namespace DesktopClient.XMPP.IQs
{
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQGetQuickResponseRequest : IQGetPacket
	{
		private string _operatorName;

		public IQGetQuickResponseRequest() : base(IqQueries.QuickResponse.GetDescription()) { }

		public void SetOperatorName(string operatorName)
		{
			_operatorName = operatorName;
		}

		public override void GetProperties(XmlNode properties)
		{
			base.GetProperties(properties);

			var query = properties["iq"]["query"];
			if (query == null)
			{
				return;
			}
			query.InnerText = _operatorName;
		}
	}
	
	[AsynchronousPacket(typeof(GenericIQGetPacket))]
	public sealed class IQSetQuickResponseRequest : IQSetPacket
	{
		private System.Collections.Generic.IEnumerable<Logic.QuickResponse> _responses;
		private System.Collections.Generic.IEnumerable<System.Guid> _deleted;

		public IQSetQuickResponseRequest() : base(IqQueries.QuickResponse.GetDescription()) { }

		public void SetResponses(System.Collections.Generic.IEnumerable<Logic.QuickResponse> responses, System.Collections.Generic.IEnumerable<System.Guid> deleted)
		{
			_responses = responses;
			_deleted = deleted;
		}

		/// <summary>
		/// Writes a responses element holding one response per item, with uuid, category and
		/// usagecounter attributes and the text as content. It then writes a deleted element
		/// holding a uuid-only response per removed id. Both collections passed to SetResponses
		/// must be non-null because both are enumerated here.
		/// </summary>
		public override void GetProperties(XmlNode properties)
		{
			base.GetProperties(properties);

			var query = properties["iq"]["query"];
			if (query == null)
			{
				return;
			}

			var responses = query.OwnerDocument.CreateElement("responses");
			query.AppendChild(responses);

			foreach (var r in _responses)
			{
				var response = query.OwnerDocument.CreateElement("response");
				response.SetAttribute("uuid", r.Id.ToString());
				// Tag labels are joined with commas, so labels "a" and "b" give category="a,b" and
				// an empty tag list gives an empty attribute.
				response.SetAttribute("category", string.Join(",", r.Tags.Select(c => c.Label)));
				response.SetAttribute("usagecounter", r.UsageCounter.ToString());
				response.InnerText = r.Text;
				responses.AppendChild(response);
			}

			var deleted = query.OwnerDocument.CreateElement("deleted");
			query.AppendChild(deleted);
			
			foreach (var d in _deleted)
			{
				var node = query.OwnerDocument.CreateElement("response");
				node.SetAttribute("uuid", d.ToString());
				deleted.AppendChild(node);
			}
		}
	}
}
