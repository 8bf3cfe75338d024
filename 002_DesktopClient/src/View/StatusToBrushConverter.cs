/*
 * Two OnlineState converters for status indicators. StatusToImageConverter builds a new 10x10
 * Image from a colored dot file on every call. StatusToBrushConverter returns one of five solid
 * brushes that are created once and shared by all its instances.
 */
using System.Windows;
using System.Windows.Media;
using DesktopClient.Model;

namespace DesktopClient.View
{
    public class StatusToImageConverter : GenericValueConverter<OnlineState, System.Windows.Controls.Image>
    {
        protected override System.Windows.Controls.Image Convert(OnlineState value)
        {
            // The file name from GetFile is appended to "/Media/Images/"; for example, Online
            // loads "/Media/Images/green.png".
            var image = new System.Windows.Controls.Image {
                Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("/Media/Images/"+GetFile(value), System.UriKind.Relative)),
                Width = 10,
                Height = 10
            };
            // Nearest-neighbor scaling keeps the small dot's edges sharp instead of blurred when
            // WPF resizes the bitmap to 10 pixels.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            return image;
        }

        /// <summary>
        /// Away and Connecting share the yellow file, and any state without a case gets the gray
        /// one.
        /// </summary>
        public string GetFile(OnlineState value)
        {
            switch (value)
            {
                case OnlineState.Online:
                    return "green.png";
                case OnlineState.Away:
                    return "yellow.png";
                case OnlineState.Dnd:
                    return "blue.png";
                case OnlineState.Connecting:
                    return "yellow.png";
                case OnlineState.Offline:
                    return "red.png";
                default:
                    return "gray.png";
            }
        }
    }

    public class StatusToBrushConverter : GenericValueConverter<OnlineState, Brush>
    {
        /// <summary>
        /// The brushes are static, so every binding to any instance receives the same brush
        /// objects.
        /// </summary>
        private static readonly Brush _online = new SolidColorBrush(Color.FromRgb(108, 188, 114));
        private static readonly Brush _away = new SolidColorBrush(Color.FromRgb(193, 151, 70));
        private static readonly Brush _dnd = new SolidColorBrush(Color.FromRgb(80, 168, 235));
        private static readonly Brush _offline = new SolidColorBrush(Color.FromRgb(186, 38, 38));
        private static readonly Brush _connecting = new SolidColorBrush(Color.FromRgb(180, 180, 180));

        protected override Brush Convert(OnlineState value)
        {
            switch (value)
            {
                case OnlineState.Online:
                    return _online;
                case OnlineState.Away:
                    return _away;
                case OnlineState.Dnd:
                    return _dnd;
                case OnlineState.Offline:
                    return _offline;
                // Connecting and any state without a case share the light gray brush.
                default:
                    return _connecting;
            }
        }

        /// <summary>
        /// Returns the same file names as StatusToImageConverter.GetFile; Convert in this class
        /// does not call it.
        /// </summary>
        public string GetFile(OnlineState value)
        {
            switch (value)
            {
                case OnlineState.Online:
                    return "green.png";
                case OnlineState.Away:
                    return "yellow.png";
                case OnlineState.Dnd:
                    return "blue.png";
                case OnlineState.Connecting:
                    return "yellow.png";
                case OnlineState.Offline:
                    return "red.png";
                default:
                    return "gray.png";
            }
        }
    }
}
