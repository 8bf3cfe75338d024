/*
 * Formats a visitor count as a tab header: the localized visitors label followed by the count in
 * brackets, so 5 becomes the label plus " (5)".
 */
using System.Windows;

namespace DesktopClient.View
{
    public class VisitorListConverter : GenericValueConverter<int, string>
    {
        public VisitorListConverter()
        { }

        public VisitorListConverter(string parameter)
            : base(parameter)
        { }

        protected override string Convert(int value)
        {
            return string.Format("{0} ({1})",GetString.Get("txt_Visitors_TabHeader"),value);
        }
    }
}
