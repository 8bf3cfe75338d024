/*
 * Shows the notification collection that App.Notifications holds under the Area key, which is
 * "default" unless set. It also exposes thickness, padding and brush values as bindable
 * properties. The constructor binds the list once, and AreaChanged rebinds it whenever Area
 * changes to a new value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DesktopClient.Model;
using DesktopClient.Controls;
using DesktopClient.Logic;

namespace DesktopClient.Views.Controls.Common
{
    /// <summary>
    /// Interaction logic for NotificationArea.xaml
    /// </summary>
    public partial class NotificationArea : UserControl
    {
        /// <summary>
        /// An unset control shows App.Notifications["default"]; the change callback runs only on a
        /// real change of value, so the constructor's own bind covers the default.
        /// </summary>
        public static readonly DependencyProperty AreaProperty =
            DependencyProperty.Register("Area", typeof(string), typeof(NotificationArea), new PropertyMetadata("default", AreaChanged));
        /// <summary>
        /// Defaults to 1 above and below and 0 at the sides.
        /// </summary>
        public static readonly DependencyProperty InnerBorderThicknessProperty =
            DependencyProperty.Register("InnerBorderThickness", typeof(Thickness), typeof(NotificationArea), new PropertyMetadata(new Thickness(0, 1, 0, 1)));
        public static readonly DependencyProperty InnerPaddingProperty =
            DependencyProperty.Register("InnerPadding", typeof(Thickness), typeof(NotificationArea), new PropertyMetadata(default(Thickness)));
        public static readonly DependencyProperty InnerBorderBrushProperty =
            DependencyProperty.Register("InnerBorderBrush", typeof(Brush), typeof(NotificationArea), new PropertyMetadata(Brushes.LightGray));

        public NotificationArea()
        {
            InitializeComponent();

            AreaUpdate();
        }

        /// <summary>
        /// Runs for each change of Area, including changes made through bindings, and swaps the
        /// list to the collection for the new key.
        /// </summary>
        static void AreaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var area = (NotificationArea)d;
            area.AreaUpdate();
        }

        void AreaUpdate()
        {
            // What an unknown key yields depends on App.Notifications' indexer.
            list.ItemsSource = App.Notifications[Area];
        }
        public string Area
        {
            get { return (string)GetValue(AreaProperty); }
            set { SetValue(AreaProperty, value); }
        }

        public Thickness InnerBorderThickness
        {
            get { return (Thickness)GetValue(InnerBorderThicknessProperty); }
            set { SetValue(InnerBorderThicknessProperty, value); }
        }

        public Thickness InnerPadding
        {
            get { return (Thickness)GetValue(InnerPaddingProperty); }
            set { SetValue(InnerPaddingProperty, value); }
        }

        public Brush InnerBorderBrush
        {
            get { return (Brush)GetValue(InnerBorderBrushProperty); }
            set { SetValue(InnerBorderBrushProperty, value); }
        }
    }
}
