/*
 * Turns the visitor list mode into a label for display.
 */
using DesktopClient.ViewModel.Visitors;

namespace DesktopClient.View
{
	public class VisitorListModeLabelConverter : GenericValueConverter<VisitorTemplates, string, string>
	{
		public VisitorListModeLabelConverter()
		{
		}

		public VisitorListModeLabelConverter(string parameter) : base(parameter)
		{
		}

		/// <summary>
		/// Detailed and Short are looked up by resource key; Limited and any unlisted value return
		/// fixed English text.
		/// </summary>
		protected override string Convert(VisitorTemplates value)
		{
			switch (value)
			{
				case VisitorTemplates.Detailed:
					return GetString.Get("txt_rb_ModeDetailed");
				case VisitorTemplates.Short:
					return GetString.Get("txt_rb_ModeShort");
				case VisitorTemplates.Limited:
					return "Limited";
				default:
					return "Unknown";
			}
		}
	}
}
