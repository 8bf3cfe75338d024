/*
 * ORs a MultiBinding's values. Only bool entries count, so null or UnsetValue entries are skipped,
 * and a list with no true bool gives false. Converting back throws.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace DesktopClient.View
{
    public class MultiBooleanOrConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return values.OfType<bool>().Any(c => c);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
