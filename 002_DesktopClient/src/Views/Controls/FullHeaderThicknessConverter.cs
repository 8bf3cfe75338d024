/*
 * One-way converter from a NotifycationHeaderType to a header border thickness: FullPainted gives
 * 1 on every side, ShortPainted gives 1 on left, right and bottom with no top edge, and Empty or
 * any other value gives zero. ConvertBack always throws NotSupportedException, so bindings must be
 * one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using DesktopClient.Network;

namespace DesktopClient.Views.Controls
{
    public class FullHeaderThicknessConverter : IValueConverter
    {
        private static readonly Thickness _fullHeaderBorderThickness = new Thickness(1);
        /// <summary>
        /// Thickness order is left, top, right, bottom, so only the top edge is zero.
        /// </summary>
        private static readonly Thickness _smallHeaderBorderThickness = new Thickness(1, 0, 1, 1);
        private static readonly Thickness _empty = new Thickness(0);

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing cast: a null value throws here rather than falling to the default case.
            switch ((NotifycationHeaderType)value)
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

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
