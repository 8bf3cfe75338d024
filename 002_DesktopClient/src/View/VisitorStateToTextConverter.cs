/*
 * Shows an OnlineState as text by looking up its description through GetString.Get; converting
 * back throws.
 */
using System;
using DesktopClient.Model;

// ReSharper disable CheckNamespace

namespace DesktopClient.View
{
	public class VisitorStateToTextConverter : GenericValueConverter<OnlineState, string>
	{
		protected override string Convert(OnlineState value) { return GetString.Get(value.GetDescription()); }
		protected override OnlineState ConvertBack(string value) { throw new NotSupportedException(); }
	}
}
