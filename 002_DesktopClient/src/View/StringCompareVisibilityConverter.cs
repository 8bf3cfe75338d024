/*
 * Shows the element only when the bound value's text equals Parameter exactly, case included.
 */
using System;
using System.Windows;

namespace DesktopClient.View
{
    public class StringCompareVisibilityConverter : GenericValueConverter<object, Visibility>
    {
        public StringCompareVisibilityConverter()
        {
        }
        public StringCompareVisibilityConverter(string parameter) : base(parameter)
        {
        }

        protected override Visibility Convert(object value)
        {
            // Null is handled first, so it collapses without ToString being called.
            if (value == null)
            {
                return Visibility.Collapsed;
            }
            return (value.ToString() == Parameter) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
