/*
 * Collapses the element for null or an empty string and shows it otherwise.
 */
using System.Windows;

namespace DesktopClient.View
{
    public class NotNullToVisibilityConverter : GenericValueConverter<object, Visibility, string>
    {
        public NotNullToVisibilityConverter()
        {
        }

        public NotNullToVisibilityConverter(string parameter) : base(parameter)
        {
        }

        protected override Visibility Convert(object value)
        {
            var condition = value == null || (value is string && (string)value == "");
            // == binds tighter than ^, so the parameter "Inverse" flips the outcome: a null value
            // gives true ^ true = false, and the element becomes Visible.
            return condition ^ Parameter == "Inverse" ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
