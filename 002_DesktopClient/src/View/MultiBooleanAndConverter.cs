/*
 * Combines the values of a multi-binding with a logical AND and returns the result as a boolean;
 * converting back is not supported.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace DesktopClient.View
{
    public class MultiBooleanAndConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Values that are not bool are skipped, and if none are bool the result is true, e.g.
            // {true, UnsetValue} yields true.
            return values.OfType<bool>().All(c => c);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
