using System.Windows;
using System.Windows.Controls;

using Awesomium.Windows.Controls;

namespace DesktopClient.View
{
    /// <summary>
    /// Interaction logic for GeolocationView.xaml
    /// </summary>
    public partial class GeolocationView : UserControl
    {
        /// <summary>
        /// The constructor body is empty, so nothing from GeolocationView.xaml, including the web
        /// control, is set up here.
        /// </summary>
        public GeolocationView()
        {
        }
    }
}
