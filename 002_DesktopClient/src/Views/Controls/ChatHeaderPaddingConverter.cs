/*
 * Maps a bound notification to the padding of its chat header, choosing by the notification's
 * header type; anything that is not a BaseNotification, including null, gets the empty padding.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DesktopClient.Network;

namespace DesktopClient.Views.Controls
{
    public class ChatHeaderPaddingConverter : IValueConverter
    {
        private static readonly Thickness _full = new Thickness(5, 2, 4, 5);
        private static readonly Thickness _short = new Thickness(5, 2, 4, 5);
        /// <summary>
        /// Differs from the painted paddings only in its bottom edge, 2 instead of 5.
        /// </summary>
        private static readonly Thickness _empty = new Thickness(5, 2, 4, 2);

        #region IValueConverter Members

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            var notification = value as BaseNotification;
            if (notification == null)
            {
                return _empty;
            }
            switch (notification.HeaderType)
            {
                case NotifycationHeaderType.FullPainted:
                    return _full;
                case NotifycationHeaderType.ShortPainted:
                    return _short;
                default:
                    return _empty;
            }
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Conversion runs one way only, so bindings using this converter must not write back.
            throw new NotImplementedException();
        }

        #endregion
    }
}
