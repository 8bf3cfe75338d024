using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Button showing the Glyph image followed by its content; a null content leaves the image
    /// alone.
    /// </summary>
    public class Image3Button : Button
    {
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register("Glyph", typeof(ImageSource), typeof(Image3Button), new PropertyMetadata(null));

        public Image3Button()
        {
            DefaultStyleKey = typeof(Image3Button);
        }

        public ImageSource Glyph
        {
            get { return (ImageSource)GetValue(GlyphProperty); }
            set { SetValue(GlyphProperty, value); }
        }
    }
}
