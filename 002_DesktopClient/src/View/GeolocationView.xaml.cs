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
        /// The constructor loads the content of GeolocationView.xaml, including the web
        /// control.
        /// </summary>
        public GeolocationView()
        {
            InitializeComponent();
        }
    }
}
