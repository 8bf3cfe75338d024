/*
 * Collapses an element when the bound value's string form equals the converter parameter and shows
 * it otherwise; null compares as an empty string.
 */
namespace DesktopClient.View
{
    public class ObjectNotEqualsStringToVisibilityConverter : GenericValueConverter<object, System.Windows.Visibility, string>
    {
        public ObjectNotEqualsStringToVisibilityConverter(string parameter)
            : base(parameter)
        { }
        protected override System.Windows.Visibility Convert(object value)
        {
            string st = value == null ? "" : value.ToString();

            if (st == Parameter)
                return System.Windows.Visibility.Collapsed;

            return System.Windows.Visibility.Visible;
        }
    }
}
