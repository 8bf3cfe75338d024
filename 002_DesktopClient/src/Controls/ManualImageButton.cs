using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Image toggle button whose IsChecked is set only by code: a click raises Click but does not
    /// toggle it. ContentVisibility shows or hides the text next to the image.
    /// </summary>
    public class ManualImageButton : ToggleButton
    {
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register("Glyph", typeof(ImageSource), typeof(ManualImageButton), new PropertyMetadata(null));

        public static readonly DependencyProperty ContentVisibilityProperty =
            DependencyProperty.Register("ContentVisibility", typeof(Visibility), typeof(ManualImageButton), new PropertyMetadata(Visibility.Visible));

        public ManualImageButton()
        {
            DefaultStyleKey = typeof(ManualImageButton);
        }

        public ImageSource Glyph
        {
            get { return (ImageSource)GetValue(GlyphProperty); }
            set { SetValue(GlyphProperty, value); }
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
