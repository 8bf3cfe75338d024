/*
 * Maps a bool to a WPF Visibility, with the string parameter choosing the mapping. "not" gives
 * Collapsed for true, "hidden" gives Hidden for false, and "hidden_not" gives Hidden for true. Any
 * other parameter, including none, gives Collapsed for false; in every mode the remaining case is
 * Visible.
 */
using System.Windows;


namespace DesktopClient.View
{
    public class MyBooleanToVisibilityConverter : GenericValueConverter<bool,Visibility,string>
    {
        public MyBooleanToVisibilityConverter()
        { }

        public MyBooleanToVisibilityConverter(string parameter)
            : base(parameter)
        { }

        protected override Visibility Convert(bool value)
        {
            if (Parameter=="not")
            {
                if (!value)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
            if (Parameter == "hidden")
            {
                if (!value)
                    return Visibility.Hidden;
                return Visibility.Visible;
            }
            if (Parameter == "hidden_not")
            {
                if (!value)
                    return Visibility.Visible;
                return Visibility.Hidden;
            }

            if (!value)
                return Visibility.Collapsed;
            return Visibility.Visible;
        }
    }
}
