/*
 * Lists the visitor-list columns that can be sorted, each carrying an EnumDescription string with
 * a prop_ prefix, such as prop_ip for Ip.
 */
using DesktopClient.Model;

namespace DesktopClient.Logic
{
	///<summary>
	/// Declares columns that can be sorted in visitor list
	///</summary>
	public enum VisitorSortColumns
	{
		[EnumDescription("prop_id")]
		Id,
		/// <summary>
		/// The member name viewedPages starts in lowercase, unlike the others, while its
		/// description string is prop_PageViews.
		/// </summary>
		[EnumDescription("prop_PageViews")]
		viewedPages,
		[EnumDescription("prop_Visits")]
		Visits,
		[EnumDescription("prop_TimeOnSite")]
		TimeOnSite,
		[EnumDescription("prop_currentOperator")]
		CurrentOperator,
		[EnumDescription("prop_ip")]
		Ip,
		[EnumDescription("prop_organization")]
		Organization,
		[EnumDescription("prop_city")]
		City,
		[EnumDescription("prop_browser")]
		Browser,
		[EnumDescription("prop_os")]
		Os,
		[EnumDescription("prop_url")]
		CurrentUrl,
		[EnumDescription("prop_referrer")]
		Referrer,
		[EnumDescription("prop_lastupdate")]
		LastUpdate,
		[EnumDescription("prop_customfields")]
		CustomFields
	}
}
