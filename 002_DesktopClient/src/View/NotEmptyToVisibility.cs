/*
 * Shows the element when the bound string has text and collapses it for null, empty, or a
 * non-string value, which the base turns into null. Whitespace counts as text.
 */
using System;
using System.Windows;

namespace DesktopClient.View
{
    public class NotEmptyToVisibility : GenericValueConverter<string, Visibility, string>
    {
        public NotEmptyToVisibility()
        {}

        public NotEmptyToVisibility(string parameter) : base(parameter)
        {}

        protected override Visibility Convert(string value)
        {
            return string.IsNullOrEmpty(value)
                       ? Visibility.Collapsed
                       : Visibility.Visible;
        }
    }
}
