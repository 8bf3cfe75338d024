using System.Windows;
using System.Windows.Controls.Primitives;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Toggle button whose IsChecked is set only by code: a click raises Click but does not
    /// toggle it. ContentVisibility shows or hides its content.
    /// </summary>
    public class ManualImageButton : ToggleButton
    {
        public static readonly DependencyProperty ContentVisibilityProperty =
            DependencyProperty.Register("ContentVisibility", typeof(Visibility), typeof(ManualImageButton), new PropertyMetadata(Visibility.Visible));

        public ManualImageButton()
        {
            DefaultStyleKey = typeof(ManualImageButton);
        }

        public Visibility ContentVisibility
        {
            get { return (Visibility)GetValue(ContentVisibilityProperty); }
            set { SetValue(ContentVisibilityProperty, value); }
        }

        protected override void OnToggle()
        {
        }
    }
}
