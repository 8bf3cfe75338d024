using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Toggle button whose IsChecked is set only by code: a click raises Click but does not
    /// toggle it. It shows the Glyph image; ContentVisibility shows or hides its content.
    /// </summary>
    public class ManualImageButton : ToggleButton
    {
        public static readonly DependencyProperty ContentVisibilityProperty =
            DependencyProperty.Register("ContentVisibility", typeof(Visibility), typeof(ManualImageButton), new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register("Glyph", typeof(ImageSource), typeof(ManualImageButton), new PropertyMetadata(null));

        public ManualImageButton()
        {
            DefaultStyleKey = typeof(ManualImageButton);
        }

        public Visibility ContentVisibility
        {
            get { return (Visibility)GetValue(ContentVisibilityProperty); }
            set { SetValue(ContentVisibilityProperty, value); }
        }

        public ImageSource Glyph
        {
            get { return (ImageSource)GetValue(GlyphProperty); }
            set { SetValue(GlyphProperty, value); }
        }

        protected override void OnToggle()
        {
        }
    }
}
