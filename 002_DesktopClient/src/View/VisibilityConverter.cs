/*
 * Inverts a Visibility: Visible becomes Collapsed, or Hidden when the parameter has non-blank
 * text, and Hidden or Collapsed become Visible.
 */
using System;
using System.Windows;

namespace DesktopClient.View
{
    public class VisibilityConverter : GenericValueConverter<Visibility, Visibility, string>
    {
        public VisibilityConverter()
        { }

        public VisibilityConverter(string parameter)
            : base(parameter)
        { }


        protected override Visibility Convert(Visibility value)
        {
            // Hidden keeps the element's layout space while Collapsed frees it; for example, a
            // parameter of "x" turns Visible into Hidden.
            var defaultVisibility = String.IsNullOrWhiteSpace(Parameter) ? Visibility.Collapsed : Visibility.Hidden;        
            return value == Visibility.Visible ? defaultVisibility : Visibility.Visible;
        }
    }
}
