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
        /// Collapsed only when the value's text equals Parameter, case-sensitive. Any other text
        /// shows the element.
        /// </summary>
        protected override Visibility Convert(object value)
        {
            return (value.ToString() != Parameter) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
