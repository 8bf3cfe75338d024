using System;
using System.Windows;

namespace DesktopClient.View
{
    public class StringCompareVisibilityNotConverter : GenericValueConverter<object, Visibility>
    {
        public StringCompareVisibilityNotConverter()
        {
        }

        public StringCompareVisibilityNotConverter(string parameter) : base(parameter)
        {
        }

        /// <summary>
        /// Visible only when the value's text equals Parameter, case-sensitive. Any other text
        /// collapses the element.
        /// </summary>
        protected override Visibility Convert(object value)
        {
            return (value.ToString() != Parameter) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
