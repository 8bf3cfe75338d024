/*
 * Shows the element only when the bound value's text equals the parameter exactly, case included,
 * and null compares as an empty string. There is no parameterless constructor, so a parameter must
 * be given.
 */
using System;
using System.Windows;

namespace DesktopClient.View
{
    public class ObjectEqualsStringToVisibilityConverter : GenericValueConverter<object, Visibility, string>
    {
        public ObjectEqualsStringToVisibilityConverter(string parameter)
            : base(parameter)
        {
        }

        protected override Visibility Convert(object value)
        {
            var valueToString = (value == null) ? "" : value.ToString();
            return (valueToString == Parameter) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
