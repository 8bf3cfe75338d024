/*
 * Turns a header type into the corner radius of its border: full headers round all four corners,
 * short ones only the two bottom corners, and every other type gets square corners.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DesktopClient.Network;

namespace DesktopClient.Views.Controls
{
    public class FullHeaderCornerRadiusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed NotifycationHeaderType; null or any other type makes
            // this cast throw.
            var headerType = (NotifycationHeaderType)value;
            switch (headerType)
            {
                case NotifycationHeaderType.FullPainted:
                    return _fullHeaderBorderThickness;
                case NotifycationHeaderType.ShortPainted:
                    return _smallHeaderBorderThickness;
                case NotifycationHeaderType.Empty:
                    return _empty;
                default:
                    return _empty;
            }
        }

        private static readonly CornerRadius _fullHeaderBorderThickness = new CornerRadius(2, 2, 2, 2);

        private static readonly CornerRadius _smallHeaderBorderThickness = new CornerRadius(0, 0, 2, 2);

        private static readonly CornerRadius _empty = new CornerRadius(0);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotImplementedException();
        }
    }
}
