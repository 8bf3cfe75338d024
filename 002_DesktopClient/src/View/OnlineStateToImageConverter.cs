/*
 * Maps an OnlineState to one of five status icons. The icons are loaded from the application's
 * pack resources into static fields shared by all instances, so every conversion hands out the
 * same ImageSource objects instead of loading a bitmap per binding.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DesktopClient.Model;

namespace DesktopClient.View
{
    public class OnlineStateToImageConverter : GenericValueConverter<OnlineState, ImageSource, string>
    {
        public static ImageSource _online = new BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/online32.png", UriKind.RelativeOrAbsolute));
        public static ImageSource _dnd = new BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/2ndline32.png", UriKind.RelativeOrAbsolute));
        public static ImageSource _away = new BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/away32.png", UriKind.RelativeOrAbsolute));
        public static ImageSource _connecting = new BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/connecting32.png", UriKind.RelativeOrAbsolute));
        public static ImageSource _offline = new BitmapImage(new Uri("pack://application:,,,/Media/Images/Statuses/offline32.png", UriKind.RelativeOrAbsolute));

        /// <summary>
        /// Freezing makes the shared bitmaps read-only, so WPF can use them from any thread and
        /// across elements. Only this constructor freezes them; the parameter constructor leaves
        /// them as they are.
        /// </summary>
        public OnlineStateToImageConverter()
        {
            _online.Freeze();
            _dnd.Freeze();
            _away.Freeze();
            _connecting.Freeze();
            _offline.Freeze();
        }

        public OnlineStateToImageConverter(string parameter) : base(parameter)
        {}

        protected override ImageSource Convert(OnlineState value)
        {
            switch (value)
            {
                case OnlineState.Online:
                    return _online;
                case OnlineState.Dnd:
                    return _dnd;
                case OnlineState.Away:
                    return _away;
                case OnlineState.Connecting:
                    return _connecting;
                case OnlineState.Offline:
                    return _offline;
            }
            // A state without a case gives null, so the bound image shows nothing.
            return null;
        }
    }
}
