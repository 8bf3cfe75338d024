/*
 * WPF binding converters built on GenericValueConverter. One picks one of two preloaded ribbon
 * icons from an error flag, and the other inverts visibility.
 */
using System;
using System.Windows;

namespace DesktopClient.View
{
    public class ErrorToPreferenceIconConverter : GenericValueConverter<bool, System.Windows.Media.ImageSource>
    {
        /// <summary>
        /// Both images are created once and shared by every converter instance.
        /// </summary>
        static readonly System.Windows.Media.ImageSource NoErrorImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Media/Images/Ribbon/system_preferences(1).png", UriKind.RelativeOrAbsolute));
        static readonly System.Windows.Media.ImageSource ErrorImage = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Media/Images/Ribbon/system_preferences_with_error.png", UriKind.RelativeOrAbsolute));

        protected override System.Windows.Media.ImageSource Convert(bool hasError)
        {
            if (hasError == false)
            {
                return NoErrorImage;
            }
            else { return ErrorImage; }
        }
    }

    public class InverseVisibilityConverter : GenericValueConverter<Visibility, Visibility, string>
    {
        public InverseVisibilityConverter()
        {
        }

        public InverseVisibilityConverter(string parameter) : base(parameter)
        {
        }

        protected override Visibility Convert(Visibility value)
        {
            // Hidden and Collapsed both become Visible, while Visible becomes Collapsed, so
            // converting twice turns Hidden into Collapsed.
            return value != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
