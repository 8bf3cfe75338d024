/*
 * Shows the element for a non-empty string and collapses it for null or empty. Only a
 * parameterless constructor exists, so it takes no inline argument.
 */
using System;
using System.Windows;

namespace DesktopClient.View
{
    public class StringToVisibilityConverter : GenericValueConverter<string, Visibility>
    {
        public StringToVisibilityConverter()
        {
        }
        protected override Visibility Convert(string value)
        {
            if(!string.IsNullOrEmpty(value))
                return Visibility.Visible;

            return Visibility.Collapsed;
        }
    }
}
