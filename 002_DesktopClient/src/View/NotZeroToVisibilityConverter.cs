/*
 * Shows the element for a positive int and collapses it for zero or a negative number. A parameter
 * of "not", in any case, flips this: 0 with "not" shows and 3 with "not" collapses.
 */
using System;
using System.Windows;

namespace DesktopClient.View
{
    public class NotZeroToVisibilityConverter : GenericValueConverter<int, Visibility, string>
    {
        public NotZeroToVisibilityConverter()
        {
        }

        public NotZeroToVisibilityConverter(string parameter) : base(parameter)
        {
        }

        protected override Visibility Convert(int value)
        {
            return ((Parameter != null && Parameter.ToLower() == "not") ^ value > 0) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
